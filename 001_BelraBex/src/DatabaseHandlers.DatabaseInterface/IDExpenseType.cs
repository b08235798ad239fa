namespace DatabaseHandlers.DatabaseInterface
{
    public enum IDExpenseType
    {
        Discount = 1,
        Commission = 2,
        Levy = 3,
        Refund = 4
    }
}
