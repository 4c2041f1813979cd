/*
 * Turns autostart on or off through the current user's Run registry key. The stored value launches
 * the executable with --background so the window starts hidden.
 */
using Microsoft.Win32;

namespace BrinoTra.Windows;

public static class StartupManager
{
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "EvrakCep";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: false);
        // Any string value counts as enabled; its path is not compared with the running
        // executable.
        return key?.GetValue(ValueName) is string;
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: true)
            ?? throw new InvalidOperationException("Windows başlangıç ayarı açılamadı.");

        if (!enabled)
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        var executablePath = Environment.ProcessPath
            ?? throw new InvalidOperationException("Uygulama dosyasının yolu bulunamadı.");

        key.SetValue(ValueName, $"\"{executablePath}\" --background", RegistryValueKind.String);
    }
}
