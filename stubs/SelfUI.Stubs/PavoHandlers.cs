// Stands in for the maker's Pavo card-terminal handler (Manager.PavoHandlers.PavoHandlers) and its
// result types: device info with a serial number, pairing, end of day, and every payment answered
// declined (billing: unpaid).
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Manager.PavoHandlers
{
    public class TransactionHandle
    {
        public string SerialNumber { get; set; }
    }

    public class DeviceInfoResult
    {
        public TransactionHandle TransactionHandle { get; set; }
    }

    public class PairResult
    {
        public bool HasError { get; set; }
        public string Message { get; set; }
    }

    public class EndOfDayResult
    {
        public bool HasError { get; set; }
    }

    public class PaymentData
    {
        public bool isSuccessful { get; set; }
        public string createDate { get; set; }
        public string cardNo { get; set; }
        public string batchNo { get; set; }
        public string authorizationCode { get; set; }
        public string retrievalReferenceNo { get; set; }
        public string merchant { get; set; }
        public string acquirerId { get; set; }
        public string cardReaderSlotText { get; set; }
        public int cardType { get; set; }
        public string cardTypeText { get; set; }
    }

    public class PaymentResult
    {
        public TransactionHandle TransactionHandle { get; set; }
        public PaymentData Data { get; set; }
    }

    public static class PavoHandlers
    {
        private static bool paired;
        private static int batchNo = 1;
        private static CancellationTokenSource pending;

        public static string DeviceSerialNumber { get; private set; }

        public static Task<DeviceInfoResult> GetDeviceInfoAsync()
        {
            DeviceSerialNumber = "PAVO-" + Environment.MachineName;
            return Task.FromResult(new DeviceInfoResult { TransactionHandle = new TransactionHandle { SerialNumber = DeviceSerialNumber } });
        }

        public static Task<PairResult> PairDeviceAsync()
        {
            paired = true;
            return Task.FromResult(new PairResult { HasError = false, Message = "" });
        }

        public static Task<EndOfDayResult> EndOfDayAsync()
        {
            Interlocked.Increment(ref batchNo);
            return Task.FromResult(new EndOfDayResult { HasError = false });
        }

        public static async Task<PaymentResult> StartPaymentAsync(int amount, string productName, bool printSlip)
        {
            if (!paired) return new PaymentResult { TransactionHandle = new TransactionHandle { SerialNumber = DeviceSerialNumber } };
            var cts = pending = new CancellationTokenSource();
            try { await Task.Delay(500, cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            var now = DateTime.Now;
            return new PaymentResult
            {
                TransactionHandle = new TransactionHandle { SerialNumber = DeviceSerialNumber },
                Data = new PaymentData
                {
                    isSuccessful = false,
                    createDate = now.ToString(),
                    cardNo = "",
                    batchNo = batchNo.ToString(),
                    authorizationCode = "",
                    retrievalReferenceNo = "",
                    merchant = "",
                    acquirerId = "",
                    cardReaderSlotText = "",
                    cardType = -1,
                    cardTypeText = "None",
                },
            };
        }

        public static Task CancelPaymentAsync()
        {
            pending?.Cancel();
            return Task.CompletedTask;
        }
    }
}
