namespace Infrastructure.Common.Models.GarletorReportModels
{
    // The stored ids of the lookup tables, the same as the enums in Infrastructure.Common.Enums.
    public enum ProductTypeType
    {
        Accom = 0,
        Conf = 2
    }

    public enum ExpenseType
    {
        Discount = 1,
        Commissions = 2
    }

    public enum PaymentType
    {
        CreditVoucherCreditAccount = 20,
        CreditVoucherVoucherSale = 21,
        CashRefund = 22,
        ExchangeRefund = 23
    }

    public enum ReservationStatusType
    {
        Provisional = 1,
        Confirmed = 2,
        InHouse = 3,
        ActiveOut = 4,
        CheckedOut = 5,
        CheckedOutModified = 8
    }
}
