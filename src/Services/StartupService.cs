/*
 * Turns start-with-Windows on or off through one value under the current user's Run key; the
 * value's presence alone counts as enabled.
 */
using Microsoft.Win32;

namespace ImageBanUploader.Services;

/// <summary>Запуск вместе с Windows: значение в ключе Run текущего пользователя с путём к программе.</summary>
public static class StartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "ImageBanUploader";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) != null;
    }

    public static bool SetEnabled(bool enabled, out string message)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enabled)
                key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
            else
                key.DeleteValue(ValueName, false);
            message = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            message = "Не удалось изменить автозапуск: " + ex.Message;
            return false;
        }
    }
}
