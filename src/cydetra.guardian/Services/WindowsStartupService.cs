/*
 * Adds or removes a per-user Run registry value so the current executable starts at sign-in,
 * depending on the flag passed in.
 */
using System;
using Microsoft.Win32;

namespace cydetra.guardian.Services;

public sealed class WindowsStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "cydetra.guardian";

    public void ApplyStartupRegistration(bool enableAutostart)
    {
        // Opens the key for writing, or creates it if missing. A null result ends the method
        // without changes.
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                           ?? Registry.CurrentUser.CreateSubKey(RunKeyPath);

        if (runKey is null)
        {
            return;
        }

        if (!enableAutostart)
        {
            // Deleting an absent value is allowed, so disabling twice is harmless.
            runKey.DeleteValue(RunValueName, throwOnMissingValue: false);
            return;
        }

        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return;
        }

        // The quotes keep a path that contains spaces together as one executable path when it is
        // launched.
        var quotedPath = $"\"{processPath}\"";
        runKey.SetValue(RunValueName, quotedPath, RegistryValueKind.String);
    }
}
