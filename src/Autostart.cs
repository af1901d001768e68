using System;
using Microsoft.Win32;

namespace TaskbarCreatures
{
    // The program's value under HKCU\...\Run, which starts it with Windows.
    internal static class Autostart
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ValueName = "TaskbarCreatures";

        static string Command(string exe) { return "\"" + exe + "\""; }

        public static bool IsEnabled(string exe)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                    return key != null && string.Equals(key.GetValue(ValueName) as string, Command(exe), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        // False when the registry refuses; the menu then shows its warning.
        public static bool Set(string exe, bool on)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (on)
                        key.SetValue(ValueName, Command(exe));
                    else
                        key.DeleteValue(ValueName, false);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    // Autostart is on by default, once: the mark makes sure the default
    // never overrides what the user chose afterwards.
    internal static class AutostartDefault
    {
        // At start. Pending is saved before the value is written, so a
        // write that fails is tried again at the next start.
        public static void Apply(Settings settings, string exe)
        {
            if (settings.AutostartMark == AutostartMark.Done)
                return;
            settings.AutostartMark = AutostartMark.Pending;
            settings.Save();
            if (Autostart.Set(exe, true))
            {
                settings.AutostartMark = AutostartMark.Done;
                settings.Save();
            }
        }

        // Before the user's own toggle: from then on their choice stands.
        public static void Settle(Settings settings)
        {
            if (settings.AutostartMark == AutostartMark.Done)
                return;
            settings.AutostartMark = AutostartMark.Done;
            settings.Save();
        }
    }
}
