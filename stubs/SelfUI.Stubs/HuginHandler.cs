// Stands in for the maker's Hugin card-terminal handler (Manager.HuginHandlers): the terminal
// connects and runs end of day; every payment is answered declined (billing: unpaid).
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Manager.HuginHandlers
{
    public class HuginPaymentResult : EventArgs
    {
        public bool IsSuccess { get; set; }
        public string PayResult { get; set; }
        public string Card { get; set; }
        public string TerminalId { get; set; }
        public string BatchNo { get; set; }
        public string StanNo { get; set; }
        public string AuthorizationCode { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
        public string ReferanceNo { get; set; }
        public string MerchantId { get; set; }
        public string AcquirerId { get; set; }
        public string PaymentType { get; set; }
    }

    public class ExceptionModel : EventArgs
    {
        public Exception Exception { get; set; }
    }

    public static class HuginHandler
    {
        private const string TerminalId = "HUGIN-STANDIN";
        private static int batchNo = 1, stanNo;
        private static CancellationTokenSource pending;

        public static event EventHandler Connected;
        public static event EventHandler<HuginPaymentResult> PaymentHandler;
        public static event EventHandler<ExceptionModel> ExceptionHandler;
        public static event EventHandler EndOfDayCompleted;

        public static bool IsConnected { get; set; }

        public static void Init()
        {
            IsConnected = false;
        }

        public static async Task ConnectAsync(CancellationToken token)
        {
            await Task.Delay(200, token).ConfigureAwait(false);
            IsConnected = true;
            Connected?.Invoke(null, EventArgs.Empty);
        }

        public static void Payment(double amount)
        {
            var cts = pending = new CancellationTokenSource();
            Task.Run(async () =>
            {
                try
                {
                    if (!IsConnected) throw new InvalidOperationException("Terminal is not connected.");
                    await Task.Delay(500, cts.Token).ConfigureAwait(false);
                    var now = DateTime.Now;
                    PaymentHandler?.Invoke(null, new HuginPaymentResult
                    {
                        IsSuccess = false,
                        PayResult = "DECLINED",
                        Card = "",
                        TerminalId = TerminalId,
                        BatchNo = batchNo.ToString(),
                        StanNo = Interlocked.Increment(ref stanNo).ToString(),
                        AuthorizationCode = "",
                        Date = now.ToShortDateString(),
                        Time = now.ToString("HH:mm:ss"),
                        ReferanceNo = "",
                        MerchantId = "",
                        AcquirerId = "",
                        PaymentType = "SALE",
                    });
                }
                catch (OperationCanceledException) { }
                catch (Exception ex) { ExceptionHandler?.Invoke(null, new ExceptionModel { Exception = ex }); }
            });
        }

        public static void Cancel() => pending?.Cancel();

        public static void Disconnect()
        {
            pending?.Cancel();
            IsConnected = false;
        }

        public static void EndOfDay()
        {
            Task.Run(() =>
            {
                Interlocked.Increment(ref batchNo);
                EndOfDayCompleted?.Invoke(null, EventArgs.Empty);
            });
        }
    }
}
