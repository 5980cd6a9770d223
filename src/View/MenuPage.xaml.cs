/*
 * Runs a menu carousel page. On load it picks a starting menu and starts two timers: one slides to
 * the next entry of the device's OtherMenus every 1.5 seconds, the other restores the device's
 * language once a minute. All state lives on the shared MainViewModel singleton, and its
 * IsMenuPaused, IsPopupOpen and IsMenuAnimating flags gate both the timers and the slide
 * animation. Tapping the select button or the slide image pauses the carousel and opens a modal
 * flow that picks a menu and sets the next page. The carousel resumes once that dialog returns.
 * Unloading stops and detaches the timers so the next load builds them again.
 */
using SelfUI.Base;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using SelfUI.Utilities;
using SelfUI.ViewModel;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace SelfUI.View
{
    public partial class MenuPage : Page
    {
        /// <summary>
        /// Advances the carousel. It is created in InitTimers and set to null on unload, so a later
        /// load creates it again.
        /// </summary>
        private DispatcherTimer Timer;
        /// <summary>
        /// Checks the language once a minute and follows the same lifecycle as Timer.
        /// </summary>
        private DispatcherTimer LanguageTimer;
        private bool _isLoaded = false; // Reload kalkanı

        public MenuPage()
        {
            InitializeComponent();
            // Bindings read the shared view-model singleton, so flags and menus set here are seen
            // by MenuPopup, which binds to the same instance.
            this.DataContext = MainViewModel.Instance;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Aynı sayfa tekrar açılırsa aşağı/yukarı inmeyi engelle
                if (_isLoaded) return;
                _isLoaded = true;

                // With no menu chosen yet, the first of OtherMenus becomes the starting item. If
                // that list is null or empty, Menu stays null and each tick's menu change does
                // nothing.
                if (MainViewModel.Instance.Menu == null)
                {
                    var otherMenus = MainViewModel.Instance.Device.OtherMenus;
                    if (otherMenus != null && otherMenus.Count > 0)
                        MainViewModel.Instance.Menu = otherMenus[0];
                }

                // InitTimers must run first, because StartTimers uses null-conditional calls and
                // would otherwise start nothing.
                InitTimers();
                StartTimers();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"MenuPage_Loaded Error: {ex}");
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                StopTimers();
                // Unhooking and dropping both timers makes InitTimers build fresh ones on the next
                // load, so a handler is never attached twice.
                if (Timer != null)
                {
                    Timer.Tick -= Timer_Tick;
                    Timer = null;
                }

                if (LanguageTimer != null)
                {
                    LanguageTimer.Tick -= LanguageTimer_Tick;
                    LanguageTimer = null;
                }

                // Reset so that the next Loaded event runs the setup again.
                _isLoaded = false;
            }
            catch (Exception ex)
            {
                LogHandler.Log($"MenuPage_Unloaded Error: {ex}");
            }
        }

        private void InitTimers()
        {
            // Each timer is built only when it is null, so repeated calls never attach its Tick
            // handler twice.
            if (Timer == null)
            {
                Timer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1.5) };
                Timer.Tick += Timer_Tick;
            }

            if (LanguageTimer == null)
            {
                LanguageTimer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(60) };
                LanguageTimer.Tick += LanguageTimer_Tick;
            }
        }

        private void StartTimers()
        {
            // The timers stay stopped while a popup is open or the menu is paused. ExitPopupMode
            // clears both flags before calling this, so the restart goes through.
            if (!MainViewModel.Instance.IsMenuPaused && !MainViewModel.Instance.IsPopupOpen)
            {
                Timer?.Start();
                LanguageTimer?.Start();
            }
        }

        private void StopTimers()
        {
            Timer?.Stop();
            LanguageTimer?.Stop();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // A tick that lands during a popup or an unfinished 700 ms slide is skipped, not
                // queued.
                if (MainViewModel.Instance.IsMenuPaused || MainViewModel.Instance.IsPopupOpen || MainViewModel.Instance.IsMenuAnimating) return;

                AnimateMenuChange(() =>
                {
                    // Runs inside AnimateMenuChange, between its reads of the old and new content.
                    var menus = MainViewModel.Instance.Device.OtherMenus;
                    if (menus == null || menus.Count == 0) return;

                    var currentMenu = MainViewModel.Instance.Menu;
                    int currentIndex = menus.IndexOf(currentMenu);
                    // A menu missing from this list, for example one chosen from Device.Menus, is
                    // treated as index 0, so the carousel moves on to index 1.
                    if (currentIndex == -1) currentIndex = 0;

                    // Wraps around: with 3 menus and the current one at index 2, (2 + 1) % 3 gives
                    // 0.
                    int nextIndex = (currentIndex + 1) % menus.Count;
                    MainViewModel.Instance.Menu = menus[nextIndex];
                });
            }
            catch (Exception ex)
            {
                LogHandler.Log($"Timer_Tick Error: {ex}");
            }
        }

        private void LanguageTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Restores the device's configured language whenever the active one differs, so a
                // language picked on screen is reverted within about a minute.
                if (LanguageViewModel.Instance.CurrentLanguage != MainViewModel.Instance.Device.Language.LanguageCode)
                {
                    MainViewModel.Instance.SelectLanguage(MainViewModel.Instance.Device.Language);
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"LanguageTimer Error: {ex}");
            }
        }

        #region Menu Seçimi

        private void SelectMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Pauses the carousel before the modal dialogs. ShowDialog blocks until they
                // close, so the finally block resumes the carousel only after the whole flow is
                // done.
                EnterPopupMode();
                Player.Play(SOUND_TYPES.CLICK);

                MainViewModel vm = MainViewModel.Instance;
                // Cleared here and set to true only on the direct-to-camera branch.
                vm.IsFlowCompleted = false;


                // A single menu skips the chooser. A null device, a null list or any other count
                // opens MenuPopup instead.
                if (vm.Device != null && vm.Device.Menus != null && vm.Device.Menus.Count == 1)
                {
                    vm.Menu = vm.Device.Menus.First();

                    var thresholds = vm.GetThresholds();
                    // Menu types missing from the thresholds map fall back to 9 required photos.
                    vm.RequiredPhotoCount = thresholds.TryGetValue(vm.Menu.Type, out int photoCount) ? photoCount : 9;

                    // For the listed group and device-name pairs, non-passport menus go straight
                    // to the camera without the confirmation popup.
                    if (((vm.Device.Group == GROUP_TYPES.ADMIN && (vm.Device.DeviceName == "Dorrino - Fuar" || vm.Device.DeviceName == "Dalrotia - Fuar")) ||
     (vm.Device.Group == GROUP_TYPES.RALVEFEN && vm.Device.DeviceName == "Ralvefen"))
     && vm.Menu.Type != MENU_TYPES.PASSPHOTO)
                    {
                        // Usage counts are written on a thread-pool task, so the page switch does
                        // not wait for the local database.
                        Task.Run(() =>
                        {
                            LocalDBHandler.AddMenuUsage(vm.Device.Id, vm.Menu.Name);
                            if (vm.Destination != null)
                                LocalDBHandler.AddCountryUsage(vm.Device.Id, vm.Destination.CountryCode);
                        });
                        vm.CurrentPage = new CameraPage();
                        vm.IsFlowCompleted = true;
                    }
                    else
                    {

                        // Passport-photo menus go to the biometric page on every device.
                        if (vm.Menu.Type == MENU_TYPES.PASSPHOTO)
                        {
                            vm.CurrentPage = new BiometricPage();
                        }
                        else
                        {
                            new AcceptMenuPopup().ShowDialog();
                        }
                    }

                }
                else
                {
                    new MenuPopup().ShowDialog();
                }
            }
            catch (Exception ex)
            {
                LogHandler.Log($"SelectMenu_Click Error: {ex}");
            }
            finally
            {
                ExitPopupMode();
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnterPopupMode();
                Player.Play(SOUND_TYPES.CLICK);
                new HelpPopup("Destek için lütfen iletişime geçiniz", 10).ShowDialog();
            }
            catch (Exception ex)
            {
                LogHandler.Log($"HelpButton_Click Error: {ex}");
            }
            finally
            {
                ExitPopupMode();
            }
        }

        private void SlideImage_Click(object sender, MouseButtonEventArgs e)
        {
            // Reuses the select flow, which does not read its event args, so null is passed.
            // Marking the click handled stops it from bubbling further.
            SelectMenu_Click(sender, null);
            e.Handled = true;
        }

        /// <summary>
        /// Sets both gate flags and stops the timers. Both popup handlers pair this with
        /// ExitPopupMode in a finally block.
        /// </summary>
        private void EnterPopupMode()
        {
            MainViewModel.Instance.IsMenuPaused = true;
            MainViewModel.Instance.IsPopupOpen = true;
            StopTimers();
        }

        private void ExitPopupMode()
        {
            MainViewModel.Instance.IsPopupOpen = false;
            MainViewModel.Instance.IsMenuPaused = false;
            StartTimers();
        }

        /// <summary>
        /// Slides the current menu view out and the new one in. The action changes the menu, and
        /// the content before and after it is copied into two temporary presenters layered in
        /// BackgroundContainer.
        /// </summary>
        private void AnimateMenuChange(Action changeMenuAction, bool forward = true)
        {
            try
            {
                // Repeats the gate for any caller. While a slide runs, IsMenuAnimating blocks new
                // ones.
                if (MainViewModel.Instance.IsMenuAnimating || MainViewModel.Instance.IsMenuPaused || MainViewModel.Instance.IsPopupOpen) return;
                MainViewModel.Instance.IsMenuAnimating = true;

                // Content is read before and after the action, so each presenter shows one side of
                // the change.
                object oldContent = MenuContentControl.Content;
                changeMenuAction?.Invoke();
                object newContent = MenuContentControl.Content;

                ContentPresenter oldPresenter = new ContentPresenter { Content = oldContent, ContentTemplate = MenuContentControl.ContentTemplate };
                ContentPresenter newPresenter = new ContentPresenter { Content = newContent, ContentTemplate = MenuContentControl.ContentTemplate };

                TranslateTransform oldTransform = new TranslateTransform();
                TranslateTransform newTransform = new TranslateTransform();
                oldPresenter.RenderTransform = oldTransform;
                newPresenter.RenderTransform = newTransform;

                double slideWidth = BackgroundContainer.ActualWidth;
                // Before layout the width can be 0. In that case 800 is used so the slide still
                // covers a distance.
                if (slideWidth == 0) slideWidth = 800;

                // The new view starts 80% of a width away. For a 1000-pixel container it begins at
                // X = 800 (or -800 backward) and eases to 0, while the old view moves to -1000 (or
                // 1000).
                newTransform.X = forward ? slideWidth * 0.8 : -slideWidth * 0.8;

                Duration duration = TimeSpan.FromMilliseconds(700);

                DoubleAnimation moveOutAnim = new DoubleAnimation
                {
                    To = forward ? -slideWidth : slideWidth,
                    Duration = duration,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                };

                DoubleAnimation moveInAnim = new DoubleAnimation
                {
                    To = 0,
                    Duration = duration,
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };

                BackgroundContainer.Children.Add(oldPresenter);
                BackgroundContainer.Children.Add(newPresenter);

                // Both animations share the 700 ms duration. So when the outgoing one completes,
                // the incoming slide has also finished, and both presenters can be removed and the
                // flag cleared.
                moveOutAnim.Completed += (s, e) =>
                {
                    BackgroundContainer.Children.Remove(oldPresenter);
                    BackgroundContainer.Children.Remove(newPresenter);
                    MainViewModel.Instance.IsMenuAnimating = false;
                };

                oldTransform.BeginAnimation(TranslateTransform.XProperty, moveOutAnim);
                newTransform.BeginAnimation(TranslateTransform.XProperty, moveInAnim);
            }
            catch (Exception ex)
            {
                LogHandler.Log($"AnimateMenuChange Error: {ex}");
                // Clears the flag on failure, since otherwise every later tick and slide would be
                // skipped.
                MainViewModel.Instance.IsMenuAnimating = false;
            }
        }

        #endregion
    }
}
