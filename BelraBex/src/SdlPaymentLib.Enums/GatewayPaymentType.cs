namespace SdlPaymentLib.Enums
{
    /// <summary>Payment types of the payment gateway, by their stored PaymentTypeID.</summary>
    public enum GatewayPaymentType
    {
        PayAtProp = 40,
        RefundCash = 41,
        RefundGateway = 42,
        RefundWire = 43,
        RefundOnlineBank = 44
    }
}
