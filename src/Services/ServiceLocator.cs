namespace ImageBanUploader.Services;

/// <summary>Общие сервисы приложения; Initialize() вызывается один раз при запуске.</summary>
public static class ServiceLocator
{
    public static ApiClient ApiClient { get; private set; } = null!;

    public static void Initialize()
    {
        ApiClient = new ApiClient();
    }
}
