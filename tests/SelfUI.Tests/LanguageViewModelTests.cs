/*
 * Checks how the shared LanguageViewModel translates under a changing CurrentLanguage and that it
 * reports the change. It also checks that LogHandler tags device faults apart from info lines in
 * the day's log file. Instance is one object for the whole run, so the test sets tr back in
 * finally to leave other readers with the same language every run.
 */
using System;
using System.IO;
using System.Linq;
using SelfUI.Handlers;
using SelfUI.ViewModel;
using Xunit;

namespace SelfUI.Tests
{
    public class LanguageViewModelTests
    {
        [Fact]
        public void Translate_FollowsCurrentLanguage_AndFallsBack()
        {
            var vm = LanguageViewModel.Instance;
            string changed = null;
            // The handler keeps only the name of the most recent PropertyChanged event, which the
            // check after the switch to en relies on.
            vm.PropertyChanged += (s, e) => changed = e.PropertyName;
            try
            {
                vm.CurrentLanguage = "tr";
                Assert.Equal("Nakit", vm.Translate("Cash"));

                vm.CurrentLanguage = "en";
                // This shows that setting en raised PropertyChanged, and that CurrentLanguage was
                // the last property reported.
                Assert.Equal(nameof(LanguageViewModel.CurrentLanguage), changed);
                Assert.Equal("Cash", vm.Translate("Cash"));
                Assert.Equal("Look at the camera", vm.Translate("LookAtCamera"));

                // A language without texts and an unknown key give the key; a null key gives "".
                vm.CurrentLanguage = "xx";
                Assert.Equal("PaymentError", vm.Translate("PaymentError"));
                Assert.Equal("NoSuchKey", vm.Translate("NoSuchKey"));
                Assert.Equal("", vm.Translate(null));
            }
            finally
            {
                vm.CurrentLanguage = "tr";
            }
        }

        [Fact]
        public void Log_MarksDeviceFaultsOnTheLine()
        {
            // The "N" format gives 32 hex digits with no dashes, which serves as a unique marker
            // for finding this test's lines in a log that other tests also write to.
            var id = Guid.NewGuid().ToString("N");
            LogHandler.Log("fault " + id, true);
            LogHandler.Log("info " + id);

            // The file is named after today's local date, so the read looks in the same file the
            // two Log calls just wrote to.
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI", "Logs", $"{DateTime.Now:yyyy-MM-dd}.log");
            var lines = File.ReadAllLines(file).Where(l => l.Contains(id)).ToList();
            // Lines are appended in call order, so lines[0] is the call with true, tagged DEVICE,
            // and lines[1] is the default, tagged INFO.
            Assert.Contains("[DEVICE] fault", lines[0]);
            Assert.Contains("[INFO] info", lines[1]);
        }
    }
}
