using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace LorroNo.Launcher;

/// <summary>
/// "Run at startup": an HKCU Run-key entry pointing at the running launcher
/// with --minimized. Best-effort everywhere – the checkbox simply reads as
/// unset when the registry is not writable.
/// </summary>
internal static class StartupShortcut
{
    private const string RegistryKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "SolteDex";

    public static bool IsEnabled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
            // An empty value reads as disabled, just like a missing one.
            return key?.GetValue(ValueName) is string value && value.Length > 0;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                       or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static void SetEnabled(bool actif)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // The Run key is created if it does not exist yet.
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, writable: true)
                         ?? Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
            if (actif)
            {
                string? exe = Process.GetCurrentProcess().MainModule?.FileName;
                // When the path is unknown nothing is written, so the checkbox keeps reading as
                // unset.
                if (string.IsNullOrEmpty(exe)) return;
                // The path is quoted so that folders with spaces survive on the command line.
                key.SetValue(ValueName, $"\"{exe}\" --minimized");
            }
            else
            {
                // An already-absent value is not an error, so disabling twice is harmless.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                       or UnauthorizedAccessException)
        {
            // Best-effort.
        }
    }
}
