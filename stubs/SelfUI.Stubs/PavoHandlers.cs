// Stands in for the maker's Pavo card-terminal handler (Manager.PavoHandlers.PavoHandlers) and its
// result types: device info with a serial number, pairing, end of day, and payments answered
// declined (billing: unpaid) unless a test has called ApproveNextPayment.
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
        private static bool paired, approveNext;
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

        // For tests only (no program code calls it): the next payment is approved.
        public static void ApproveNextPayment() => approveNext = true;

        public static async Task<PaymentResult> StartPaymentAsync(int amount, string productName, bool printSlip)
        {
            if (!paired) return new PaymentResult { TransactionHandle = new TransactionHandle { SerialNumber = DeviceSerialNumber } };
            var cts = pending = new CancellationTokenSource();
            try { await Task.Delay(500, cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            bool approved = approveNext && !cts.IsCancellationRequested;
            approveNext = false;
            var now = DateTime.Now;
            return new PaymentResult
            {
                TransactionHandle = new TransactionHandle { SerialNumber = DeviceSerialNumber },
                Data = new PaymentData
                {
                    isSuccessful = approved,
                    createDate = now.ToString(),
                    cardNo = approved ? "**** **** **** 0000" : "",
                    batchNo = batchNo.ToString(),
                    authorizationCode = approved ? now.ToString("HHmmss") : "",
                    retrievalReferenceNo = approved ? now.ToString("yyMMddHHmmss") : "",
                    merchant = "",
                    acquirerId = "",
                    cardReaderSlotText = "",
                    cardType = approved ? 0 : -1,
                    cardTypeText = approved ? "CARD" : "None",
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
