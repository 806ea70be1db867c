using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MeltaTix.App.Services;

/// <summary>Keys sealed for the Windows user, and starting with Windows.</summary>
internal static class WindowsIntegration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>The text encrypted for the current Windows user (DPAPI), as Base64.</summary>
    public static string Protect(string text) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));

    /// <summary>The text back; empty when it was sealed for someone else or is damaged.</summary>
    public static string Unprotect(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception error) when (error is CryptographicException or FormatException)
        {
            Rigel.Shared.Log.Warn("A saved key could not be unsealed", error);
            return string.Empty;
        }
    }

    /// <summary>Adds MeltaTix to, or removes it from, the current user's Run key.</summary>
    public static void SetStartWithWindows(bool on)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on)
            run.SetValue(AppInfo.Name, $"\"{Environment.ProcessPath}\"");
        else
            run.DeleteValue(AppInfo.Name, throwOnMissingValue: false);
    }
}
