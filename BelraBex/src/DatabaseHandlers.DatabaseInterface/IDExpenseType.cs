/*
 * Names the refund expense type by the stored id 4.
 */
namespace DatabaseHandlers.DatabaseInterface
{
    public enum IDExpenseType
    {
        Refund = 4
    }
}
