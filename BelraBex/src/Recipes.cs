using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Infrastructure.Common.Structs;

namespace BelraBex
{
    /// <summary>
    /// Recipe lines: the ingredients of a recipe product, with the quantity one unit of the recipe
    /// takes. A recipe version is the set of lines with one DateEffective; the version in force on
    /// a date is the latest one that starts on or before it.
    /// </summary>
    public static class Recipes
    {
        private const string cVersionSQL = "SELECT ProductID, Quantity FROM SdlRecipeLines WHERE MasterProductID = @MasterProductID AND DateEffective = " +
            "(SELECT MAX(DateEffective) FROM SdlRecipeLines WHERE MasterProductID = @MasterProductID AND DateEffective <= @Date) ORDER BY RecipeLineID";

        public static async Task<List<int>> GetRecipeProductIDs(int pMasterProductID, DateTime pDate)
        {
            return (await getVersion(pMasterProductID, pDate)).Select(r => r[0].SQLObjectGetId()).ToList();
        }

        public static async Task<decimal> GetRecipeProductQty(int pMasterProductID, int pProductID, DateTime pDate)
        {
            return (await getVersion(pMasterProductID, pDate)).Where(r => r[0].SQLObjectGetId() == pProductID).Sum(r => r[1].SQLObjectGetDecimal());
        }

        private static async Task<IEnumerable<DataRow>> getVersion(int pMasterProductID, DateTime pDate)
        {
            List<DBParam> lParams = new List<DBParam>
            {
                new DBParam { Name = "@MasterProductID", DBType = DbType.Int32, Value = pMasterProductID },
                new DBParam { Name = "@Date", DBType = DbType.DateTime, Value = pDate }
            };
            return HelperClass.GetDataSetTable(await HelperClass.GetDataSet2(cVersionSQL, lParams)).Rows.Cast<DataRow>();
        }
    }
}
