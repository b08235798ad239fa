/*
 * Declares two private value types inside ConfTransactionLayout that group a levy with its amount
 * and three related record IDs.
 */
using System.Resources;
using System.Data.SqlClient;


namespace BelraBex
{
    public partial class ConfTransactionLayout
    {
        struct levInfo
        {
            public int LevyID;
            /// <summary>
            /// Decimal avoids the binary rounding error a double would add to amounts.
            /// </summary>
            public decimal Amount;
        }

        struct accInfo
        {
            public int ResID;
            public int ContactID;
            public int AccountID;
        }
    }
}
