/*
 * Drives a card-payment screen: on load it starts a connection to the payment device through
 * HuginHandler, waits for the connection, and requests payment of the remaining amount. On unload
 * it cancels any pending start and disconnects the device. A static semaphore makes start and stop
 * run one at a time, and a shared cancellation token lets a stop end a start that is still
 * waiting. A one-shot timer shows the back button after 15 seconds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SelfUI.Enums;
using SelfUI.ViewModel;
using SelfUI.Handlers;
using System.Threading;
using System.Threading.Tasks;

namespace SelfUI.View
{
    /// <summary>
    /// Interaction logic for PosPage.xaml
    /// </summary>
    public partial class PosPage : Page
    {
        /// <summary>
        /// Static, so every PosPage instance shares it; one holder at a time keeps a disconnect
        /// from interleaving with a connect-and-pay sequence.
        /// </summary>
        private static readonly SemaphoreSlim PosLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Replaced by each start; stop cancels whichever source is current.
        /// </summary>
        private CancellationTokenSource _posCts = new CancellationTokenSource();
        private DispatcherTimer Timer { get; set; }

        public PosPage()
        {
            InitializeComponent();
            this.DataContext = MainViewModel.Instance;
        }

        [LogAspect]
        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            backButton.Visibility = Visibility.Hidden;

            // The null check stops a repeated Loaded event from adding a second timer.
            if (Timer == null)
            {
                Timer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(15) };
                Timer.Tick += Timer_Tick;
                Timer.Start();
            }

            await StartPosAsync();
        }

        [LogAspect]
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            if (Timer != null)
            {
                Timer.Stop();
                Timer.Tick -= Timer_Tick;
                Timer = null;
            }

            // Runs off the UI thread and is not awaited, because the stop can wait for the lock
            // and then delay 3 seconds.
            _ = Task.Run(() => StopPosAsync());
        }

        [LogAspect]
        private async Task StartPosAsync()
        {
            // Made before the wait, so a stop while this start still waits cancels this start.
            _posCts = new CancellationTokenSource();
            CancellationToken token = _posCts.Token;
            await PosLock.WaitAsync();
            try
            {
                // Checked again after the lock is taken, because a stop may have cancelled this
                // start while it was queued.
                if (token.IsCancellationRequested) return;

                Utilities.Player.Play(SOUND_TYPES.POS);

                // Connect ONCE in background. Do NOT await it.
                _ = Manager.HuginHandlers.HuginHandler.ConnectAsync(token).ContinueWith(t =>
                {
                    // Only faults are logged; a cancelled or successful connect needs nothing
                    // here.
                    if (t.IsFaulted && t.Exception != null)
                    {
                        LogHandler.Log($"Hugin ConnectAsync Background Error: {t.Exception?.InnerException?.Message ?? t.Exception?.Message}", false);
                    }
                });

                // Wait for connection up to 15 seconds, then check
                for (int i = 0; i <= 15; i++)
                {
                    if (token.IsCancellationRequested) return;
                    // The loop runs i = 0 through 15, so there are 16 checks one second apart,
                    // about 16 seconds in all.
                    if (Manager.HuginHandlers.HuginHandler.IsConnected)
                    {
                        // After payment the method returns; the finally block still releases the
                        // lock.
                        Manager.HuginHandlers.HuginHandler.Payment(MainViewModel.Instance.Remain);
                        return;
                    }
                    // Cancelling the token makes this delay throw OperationCanceledException,
                    // which the handler below ignores.
                    await Task.Delay(1000, token);
                }

                // Timed out without successful connection
                _posCts.Cancel();
                ShowPosError();
            }
            catch (OperationCanceledException)
            {
                // Normal cancellation, ignore.
            }
            catch (Exception ex)
            {
                LogHandler.Log($"StartPos error: {ex.Message}", false);
                ShowPosError();
            }
            finally
            {
                PosLock.Release();
            }
        }

        [LogAspect]
        private async Task StopPosAsync()
        {
            try
            {
                // Cancelled before waiting on the lock, so a start holding the lock exits at its
                // next check instead of making the stop wait up to 16 seconds.
                if (_posCts != null && !_posCts.IsCancellationRequested)
                {
                    _posCts.Cancel();
                }
            }
            catch { }

            await PosLock.WaitAsync();
            try
            {
                Manager.HuginHandlers.HuginHandler.IsConnected = false;
                Manager.HuginHandlers.HuginHandler.Cancel();
                
                // Let it settle
                await Task.Delay(3000);

                // Runs after the 3-second delay that follows Cancel.
                Manager.HuginHandlers.HuginHandler.Disconnect();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"StopPos error: {ex.Message}", false);
            }
            finally
            {
                PosLock.Release();
            }
        }

        [LogAspect]
        private void ShowPosError()
        {
            // Invoke puts the popup and page change on the UI thread whatever thread calls this.
            Application.Current.Dispatcher.Invoke(() =>
            {
                NotificationPopup popup = new NotificationPopup(NOTIFICATION_TYPES.SystemError, "Pos cihazına bağlanılamadı.", 5);
                // ShowDialog blocks until the popup closes, so navigation to the menu happens only
                // afterwards.
                popup.ShowDialog();
                LogHandler.Log("Pos cihazına bağlanılamadı.", true);
                MainViewModel.Instance.CurrentPage = new MenuPage();
            });
        }

        [LogAspect]
        private void Timer_Tick(object sender, EventArgs e)
        {
            // Stopping on the first tick makes the timer fire once.
            Timer?.Stop();
            backButton.Visibility = Visibility.Visible;
        }
    }
}
