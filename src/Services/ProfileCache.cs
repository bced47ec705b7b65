using System.Windows.Media.Imaging;

namespace ImageBanUploader.Services;

/// <summary>Профиль, уже показанный в настройках: при следующем открытии окна он виден сразу.</summary>
public static class ProfileCache
{
    public static bool IsLoaded { get; set; }
    public static string? Login { get; set; }
    public static string? AvatarInitial { get; set; }
    public static string? AvatarFileName { get; set; }
    public static BitmapImage? AvatarBitmap { get; set; }

    public static void Clear()
    {
        IsLoaded = false;
        Login = null;
        AvatarInitial = null;
        AvatarFileName = null;
        AvatarBitmap = null;
    }
}
