/*
 * Registers the running program to start at user logon and reports this assembly's version.
 */
using Microsoft.Win32;
using System;
using System.Reflection;

namespace SelfUI.Handlers
{
    public static class HelperHandler
    {
        // Windows açılışında uygulamanın başlaması için geçerli kullanıcının Run anahtarına yazar.
        public static void AutoBoot()
        {
            try
            {
                // The path is quoted so a location with spaces still launches; if the Run key
                // cannot be opened, nothing is written and nothing is logged.
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    key?.SetValue("SelfUI", "\"" + Assembly.GetEntryAssembly().Location + "\"");
            }
            catch (Exception ex)
            {
                LogHandler.Log("AutoBoot: " + ex.Message);
            }
        }

        public static string GetExecutingAssemblyVersion() => Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
