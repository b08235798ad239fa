using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Infrastructure.Common.Enums;
using Infrastructure.Common.Models;
using Infrastructure.Common.Structs;

namespace BelraBex
{
    /// <summary>Product lookups over SdlCache.Products and the stock balances.</summary>
    public static class SdhProduct
    {
        public static SdhProductModel GetProduct(int pProductID)
        {
            return SdlCache.Products.Find(p => p.ProductID == pProductID);
        }

        public static string GetProductName(int pProductID)
        {
            return GetProduct(pProductID)?.Name ?? "";
        }

        public static string GetProductDescription(int pProductID)
        {
            return GetProduct(pProductID)?.Description ?? "";
        }

        public static string GetProductTypeName(int pProductID)
        {
            return getProductType(pProductID)?.Name ?? "";
        }

        public static bool IsAccommodation(int pProductID)
        {
            return getProductType(pProductID)?.ProductTypeType == (int)eProductType.Accommodation;
        }

        public static bool IsConference(int pProductID)
        {
            return getProductType(pProductID)?.ProductTypeType == (int)eProductType.Conference;
        }

        public static bool IsConferenceRoom(int pProductID)
        {
            return GetProduct(pProductID)?.IsConferenceRoom == true;
        }

        public static bool Is24Hours(int pProductID)
        {
            return GetProduct(pProductID)?.Is24Hours == true;
        }

        /// <summary>The unit a product is counted in: litres (type 1), kilograms (type 2) or units.</summary>
        public static string GetProductMeasurementString(SdhProductModel pProduct)
        {
            switch (pProduct?.MeasurementTypeID)
            {
                case 1:
                    return "Litres";
                case 2:
                    return "Kg";
                default:
                    return "Units";
            }
        }

        /// <summary>
        /// Splits a quantity of a product that has a small-units product into whole units and the
        /// rest counted in the small product's units, and hands that small product back: 2.5 cases
        /// of 24 bottles give 2 and 12 bottles. A product without one is left as it is.
        /// </summary>
        public static void doStockProductFractionUnits(SdhProductModel pProduct, ref decimal pQuantity, ref decimal pFraction, ref SdhProductModel pFractionProduct)
        {
            SdhProductModel lSmallProduct = pProduct.SmallUnitsProductID > 0 ? GetProduct(pProduct.SmallUnitsProductID) : null;
            if (lSmallProduct == null)
            {
                return;
            }
            decimal lUnitsPerProduct = pProduct.SalesQuantity > 0 ? pProduct.SalesQuantity :
                (pProduct.MeasurementTypeID == 1 ? 1000 : pProduct.MeasurementTypeID == 2 ? 1000000 : 1);
            decimal lWhole = decimal.Truncate(pQuantity);
            pFraction = (pQuantity - lWhole) * lUnitsPerProduct / (lSmallProduct.SalesQuantity > 0 ? lSmallProduct.SalesQuantity : 1);
            pQuantity = lWhole;
            pFractionProduct = lSmallProduct;
        }

        /// <summary>The stock balance of a product in a storage area, 0 when none is recorded.</summary>
        public static async Task<decimal> GetCurrentBalanceInStorageArea(int pProductID, int pAreaID)
        {
            DataTable lTable = HelperClass.GetDataSetTable(await HelperClass.GetDataSet2(
                "SELECT SUM(Balance) FROM SdStockBalances WHERE ProductID = @ProductID AND StorageAreaID = @AreaID",
                new List<DBParam>
                {
                    new DBParam { Name = "@ProductID", DBType = DbType.Int32, Value = pProductID },
                    new DBParam { Name = "@AreaID", DBType = DbType.Int32, Value = pAreaID }
                }));
            return lTable.Rows.Count > 0 ? lTable.Rows[0][0].SQLObjectGetDecimal() : 0;
        }

        private static SdhProductTypeModel getProductType(int pProductID)
        {
            SdhProductModel lProduct = GetProduct(pProductID);
            return lProduct == null ? null : SdlCache.ProductTypes.Find(t => t.ProductTypeID == lProduct.ProductTypeID);
        }
    }
}
