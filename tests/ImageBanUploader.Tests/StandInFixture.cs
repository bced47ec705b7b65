using ImageBanUploader.Services;
using Microsoft.AspNetCore.Builder;

namespace ImageBanUploader.Tests;

/// <summary>Starts the imageban.ru API stand-in on a free loopback port and points the program's ApiClient at it.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public const string Key = "test-secret-key";
    public const string DisplayName = "Тестовый аккаунт";

    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose a free port.
        _app = ImageBanApi.StandIn.Build(new[] { "--urls", "http://127.0.0.1:0", "--keys", Key + "=" + DisplayName });
        await _app.StartAsync();
        // This only works after StartAsync, because only then does Urls report the real port, and
        // it must run before ServiceLocator.Initialize reads it.
        Environment.SetEnvironmentVariable("IMAGEBAN_API_URL", _app.Urls.First() + "/v1");
        ServiceLocator.Initialize();
    }

    public async Task DisposeAsync()
    {
        if (_app != null)
            await _app.DisposeAsync();
    }
}

/// <summary>
/// xUnit shares one fixture across every test class marked with this collection name.
/// </summary>
[CollectionDefinition("api")]
public sealed class ApiCollection : ICollectionFixture<StandInFixture>
{
}
