/*
 * Payment methods; CancelPaymentPopup labels CASH as cash and every other value as POS.
 */
namespace SelfUI.Enums
{
    public enum PAYMENT_TYPES
    {
        CASH,
        POS,
        BARCODE,
        FLASK,
        IRAQ,
    }
}
