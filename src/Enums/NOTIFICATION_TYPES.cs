/*
 * Notification kinds for system errors, payment results and barcode errors.
 */
namespace SelfUI.Enums
{
    public enum NOTIFICATION_TYPES
    {
        SystemError,
        PaymentSuccess,
        PaymentAbort,
        BarcodeError,
    }
}
