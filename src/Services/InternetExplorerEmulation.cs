/*
 * Writes a per-user FEATURE_BROWSER_EMULATION registry value named after this executable. It
 * writes the 32-bit registry view, and also the 64-bit view on 64-bit Windows. Every failure is
 * ignored.
 */
using System.IO;
using Microsoft.Win32;

namespace JalviNex.Services;

public static class InternetExplorerEmulation
{
    private const string FeatureKeyPath =
        @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

    public static void Enable()
    {
        // The value name is the bare file name. If the process path is unavailable, a fixed name
        // is used.
        var executableName = Path.GetFileName(Environment.ProcessPath ?? "JalviNex.exe");
        if (string.IsNullOrWhiteSpace(executableName))
        {
            return;
        }

        // Each view is written independently, so a failure in the 32-bit view does not stop the
        // write to the 64-bit view.
        TryWriteEmulationValue(RegistryView.Registry32, executableName);
        if (Environment.Is64BitOperatingSystem)
        {
            TryWriteEmulationValue(RegistryView.Registry64, executableName);
        }
    }

    private static void TryWriteEmulationValue(
        RegistryView view,
        string executableName)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(
                RegistryHive.CurrentUser,
                view);
            // CreateSubKey opens the key if it exists and creates it if not, so this also works
            // the first time.
            using var featureKey = baseKey.CreateSubKey(FeatureKeyPath, writable: true);
            featureKey?.SetValue(
                executableName,
                11001,
                RegistryValueKind.DWord);
        }
        catch
        {
        }
    }
}
