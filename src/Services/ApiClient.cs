/*
 * Wraps the image-hosting HTTP API for the desktop client: key check, account profile and
 * counters, uploads from disk or by URL, album and image management, and preview downloads. Every
 * call goes through the one HttpClient built in the constructor. Except for the key check, which
 * posts the key as a form field, and the preview download, which sends no credentials, every call
 * passes the secret key as a Bearer token. Public methods catch their own exceptions and return a
 * tuple whose error text comes from the server's JSON error via ExtractErrorMessage, from the
 * status code plus a Truncate'd body, or from the exception message. Response items become model
 * objects through MapImage and the Parse helpers, which substitute 0, null or the current time for
 * missing or unparseable fields.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Text;
using System.Security.Authentication;
using ImageBanUploader.Models;
using Newtonsoft.Json.Linq;

namespace ImageBanUploader.Services;

/// <summary>
/// The only instance state is the HttpClient created in the constructor, and every method sends
/// through it, so settings made there apply to every request this class makes.
/// </summary>
public class ApiClient
{
    /// <summary>Адрес API; переменная окружения IMAGEBAN_API_URL заменяет его (например, на локальную замену API).</summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("IMAGEBAN_API_URL") ?? "https://api.imageban.ru/v1";
    /// <summary>
    /// Covers each whole request, including sending the body and buffering the response, so a large
    /// upload over a slow link fails after 180 s with a TaskCanceledException.
    /// FetchPreviewImageAsync adds a shorter limit of its own on top of this one.
    /// </summary>
    private const int HttpTimeoutSeconds = 180;
    private readonly HttpClient _httpClient;

    /// <summary>Попытки POST /v1 с url при сетевых сбоях.</summary>
    private const int UploadByUrlMaxAttempts = 3;

    /// <summary>
    /// Builds the shared client once; the handler, timeout and default header set here stay fixed
    /// for the lifetime of the instance.
    /// </summary>
    public ApiClient()
    {
        // TLS is limited to versions 1.2 and 1.3, so a server offering only older protocols fails
        // the handshake, which surfaces as an HttpRequestException.
        var handler = new SocketsHttpHandler
        {
            SslOptions =
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
            }
        };

        _httpClient = new HttpClient(handler);
        _httpClient.Timeout = TimeSpan.FromSeconds(HttpTimeoutSeconds);
        // Goes into the default headers, so it accompanies every request, including preview
        // downloads from arbitrary URLs.
        _httpClient.DefaultRequestHeaders.Add("X-Client-Id", "desktop-app");
    }

    /// <summary>
    /// Checks a key by posting it as the form field secret_key. Success needs a 2xx status, a JSON
    /// object body, success=true and a data value whose text equals "true" ignoring case.
    /// Rejections reported by the server return IsNetworkError=false. Any exception, including
    /// caller cancellation and the client timeout, returns IsNetworkError=true, which separates an
    /// unreachable server from a bad key. The ApiKey slot is null on every path.
    /// </summary>
    public async Task<(bool Success, string? ApiKey, string? Error, bool IsNetworkError)> CheckApiAsync(string secretKey, CancellationToken cancellationToken = default)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(secretKey), "secret_key");

            var response = await _httpClient.PostAsync(BaseUrl + "/check-api", form, cancellationToken);
            // The body is read even on error statuses, so the server's own JSON error text can be
            // shown instead of a bare status code.
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? $"Ошибка сервера: {response.StatusCode}. Ответ: {Truncate(responseContent)}";
                return (false, null, errMsg, false);
            }

            JObject json;
            try
            {
                json = JObject.Parse(responseContent);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // A 2xx body that is not a JSON object is reported as an ordinary failure rather
                // than thrown, so it does not count as a network error.
                return (false, null, "Некорректный ответ сервера (не JSON). Ответ: " + Truncate(responseContent), false);
            }

            // A missing success field counts as failure, the same as success=false.
            if (!(json["success"]?.Value<bool>() ?? false))
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? "Ошибка проверки ключа. Ответ: " + Truncate(responseContent);
                return (false, null, errMsg, false);
            }

            var data = json["data"]?.Value<string>();
            // The value is compared as text, so a JSON boolean true (text "True") and a string
            // "TRUE" both pass. false, a missing data field or any other text means the key is
            // rejected.
            if (!string.Equals(data, "true", StringComparison.OrdinalIgnoreCase))
                return (false, null, "Неверный Secret Key", false);

            // API не возвращает отдельный ключ — используем сам secret_key для дальнейших запросов
            return (true, null, null, false);
        }
        catch (Exception ex)
        {
            var msg = ex.Message;
            // GetBaseException walks to the innermost exception. Its message is appended in
            // parentheses only when it is a different exception, e.g. an HttpRequestException
            // wrapping a socket error gives "outer message (socket message)".
            var inner = ex.GetBaseException();
            if (inner != ex && !string.IsNullOrEmpty(inner.Message))
                msg += " (" + inner.Message + ")";
            return (false, null, msg, true);
        }
    }

    /// <summary>
    /// Reads the account profile with a Bearer GET. On any failure Profile is null and Error
    /// carries the server text, the status-based text or the exception message.
    /// </summary>
    public async Task<(AccountProfile? Profile, string? Error)> GetProfileAsync(string secretKey, CancellationToken cancellationToken = default)
    {
        try
        {
            var url = BaseUrl + "/account/me/profile";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);

            var response = await _httpClient.SendAsync(request, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? $"Ошибка сервера: {response.StatusCode}. Ответ: {Truncate(responseContent)}";
                return (null, errMsg);
            }

            JObject json;
            try
            {
                json = JObject.Parse(responseContent);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return (null, "Некорректный ответ сервера (не JSON). Ответ: " + Truncate(responseContent));
            }

            if (!(json["success"]?.Value<bool>() ?? false))
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? "Неизвестная ошибка. Ответ: " + Truncate(responseContent);
                return (null, errMsg);
            }

            var data = json["data"];
            if (data == null)
                return (null, "Пустой ответ сервера. Ответ: " + Truncate(responseContent));
            // Size counters go through ParseLong, so the API may send them as JSON numbers or as
            // numeric strings; absent or unparseable values become 0 instead of failing the whole
            // profile.
            var profile = new AccountProfile
            {
                Id = data["id"]?.Value<string>(),
                Login = data["login"]?.Value<string>(),
                DisplayName = data["display_name"]?.Value<string>(),
                Email = data["email"]?.Value<string>(),
                Avatar = data["avatar"]?.Value<string>(),
                TotalSize = ParseLong(data["total_size"]),
                TariffLimit = ParseLong(data["tariff_limit"]),
                TariffName = data["tariff_name"]?.Value<string>(),
                TariffId = data["tariff_id"]?.Value<string>(),
                RegisteredAt = data["regtime"]?.Value<string>(),
                Balance = data["balance"]?.Value<string>(),
                TariffExpired = data["tariff_expired"]?.Type == JTokenType.Boolean ? data["tariff_expired"]?.Value<bool>() : null,
                TariffExpire = ParseTariffExpire(data["tariff_expire"]?.Value<string>()),
                TariffPaymentPeriod = data["tariff_payment_period"]?.Value<string>()
            };

            return (profile, null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Uploads a disk file as the multipart field image with the Bearer key, optionally adding
    /// name, album and preview_info=1. The response is interpreted by ParseUploadResponseAsync,
    /// which is the only source of ErrorCode. A missing file returns an error without any request.
    /// Exceptions such as IO errors, the client timeout or cancellation return their message with
    /// no code.
    /// </summary>
    public async Task<(ImageInfo? Image, string? Error, string? ErrorCode)> UploadFileAsync(
        string filePath,
        string secretKey,
        string? displayName = null,
        string? albumId = null,
        IProgress<UploadProgress>? progress = null,
        CancellationToken cancellationToken = default,
        bool previewInfo = false)
    {
        try
        {
            if (!File.Exists(filePath))
                return (null, "Файл не найден", null);

            var fileName = Path.GetFileName(filePath);
            using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);

            using var form = new MultipartFormDataContent();
            using var fileStream = File.OpenRead(filePath);
            // The file stream is declared with using, so it stays open until the method returns,
            // after the response has been parsed, because the request body is read from it while
            // sending. ProgressStream receives the caller's reporter as given, null included.
            var progressStream = new ProgressStream(fileStream, progress);
            form.Add(new StreamContent(progressStream), "image", fileName);

            // An empty string is treated like null: the field is left out rather than sent empty.
            if (!string.IsNullOrEmpty(displayName))
                form.Add(new StringContent(displayName), "name");

            if (!string.IsNullOrEmpty(albumId))
                form.Add(new StringContent(albumId), "album");

            // preview_info is sent only as "1" when requested; false omits the field entirely.
            if (previewInfo)
                form.Add(new StringContent("1"), "preview_info");

            request.Content = form;

            var response = await _httpClient.SendAsync(request, cancellationToken);
            return await ParseUploadResponseAsync(response, cancellationToken);
        }
        catch (Exception ex)
        {
            return (null, ex.Message, null);
        }
    }

    /// <summary>Загрузка по URL (POST /v1, параметр url).</summary>
    /// <remarks>Для файлов на диске использовать UploadFileAsync (поле image).</remarks>
    public async Task<(ImageInfo? Image, string? Error, string? ErrorCode)> UploadByUrlAsync(
        string imageUrl,
        string secretKey,
        string? displayName = null,
        string? albumId = null,
        CancellationToken cancellationToken = default,
        bool previewInfo = false)
    {
        // The request and form are rebuilt on each attempt, because an HttpRequestMessage that has
        // been sent cannot be sent again.
        for (var attempt = 1; attempt <= UploadByUrlMaxAttempts; attempt++)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);

                using var form = new MultipartFormDataContent();
                form.Add(new StringContent(imageUrl), "url");

                if (!string.IsNullOrEmpty(displayName))
                    form.Add(new StringContent(displayName), "name");

                if (!string.IsNullOrEmpty(albumId))
                    form.Add(new StringContent(albumId), "album");

                if (previewInfo)
                    form.Add(new StringContent("1"), "preview_info");

                request.Content = form;

                var response = await _httpClient.SendAsync(request, cancellationToken);
                // Any HTTP response, including a 5xx status, returns at once through the shared
                // parser; only exceptions can lead to another attempt.
                return await ParseUploadResponseAsync(response, cancellationToken);
            }
            catch (Exception ex) when (attempt < UploadByUrlMaxAttempts && IsTransientNetworkError(ex, cancellationToken))
            {
                // Reached only for transient errors while attempts remain. With 3 attempts,
                // failures on attempts 1 and 2 wait 1 s and 2 s, and a failure on attempt 3 fails
                // the filter and drops into the plain catch below. The delay honours the caller's
                // token, so cancelling during it throws out of the method instead of returning a
                // tuple.
                await Task.Delay(TimeSpan.FromSeconds(attempt), cancellationToken);
            }
            catch (Exception ex)
            {
                // Non-transient errors, caller cancellation and the last attempt's failure end
                // here with the exception message and no error code.
                return (null, ex.Message, null);
            }
        }

        return (null, "Не удалось отправить запрос после нескольких попыток.", null);
    }

    /// <summary>
    /// Classifies exceptions for the retry filter. Every HttpRequestException (DNS, connection and
    /// TLS failures alike) counts as transient. Any other type, such as an IOException thrown
    /// directly, is never retried.
    /// </summary>
    private static bool IsTransientNetworkError(Exception ex, CancellationToken cancellationToken)
    {
        if (ex is HttpRequestException)
            return true;
        // TaskCanceledException без отмены вызывающим — обрыв или таймаут соединения
        if (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            return true;
        return false;
    }

    /// <summary>
    /// Shared by both upload paths. On an HTTP failure or success=false it returns the server's
    /// message plus the error.code text; a non-JSON body or empty data returns no code.
    /// </summary>
    private static async Task<(ImageInfo? Image, string? Error, string? ErrorCode)> ParseUploadResponseAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var errMsg = ExtractErrorMessage(responseContent)
                ?? $"Ошибка сервера: {response.StatusCode}. Ответ: {Truncate(responseContent)}";
            return (null, errMsg, ExtractErrorCode(responseContent));
        }

        JObject json;
        try
        {
            json = JObject.Parse(responseContent);
        }
        catch (Newtonsoft.Json.JsonException)
        {
            return (null, "Некорректный ответ сервера (не JSON). Ответ: " + Truncate(responseContent), null);
        }

        if (!(json["success"]?.Value<bool>() ?? false))
        {
            var errMsg = ExtractErrorMessage(responseContent)
                ?? "Неизвестная ошибка. Ответ: " + Truncate(responseContent);
            return (null, errMsg, ExtractErrorCode(responseContent));
        }

        var dataToken = json["data"];
        // The upload result's data may be an array, in which case its first element is used, or an
        // object. An empty array, a string, a JSON null or a missing field all leave data null and
        // produce the empty-response error.
        JToken? data = dataToken is JArray arr ? arr.FirstOrDefault() : dataToken as JObject;
        if (data == null)
            return (null, "Пустой ответ сервера. Ответ: " + Truncate(responseContent), null);
        return (MapImage(data), null, null);
    }

    /// <summary>
    /// Caps server text embedded in error messages. With the default of 500, a 501-character body
    /// becomes its first 500 characters followed by "…", 501 characters in total; text of 500 or
    /// fewer characters is returned unchanged.
    /// </summary>
    private static string Truncate(string text, int maxLength = 500)
    {
        if (text.Length <= maxLength) return text;
        return text[..maxLength] + "…";
    }

    /// <summary>
    /// Decodes HTML entities in album names and descriptions, e.g. "Cats &amp;amp; dogs" becomes
    /// "Cats &amp; dogs". Null and empty strings pass through unchanged.
    /// </summary>
    private static string? DecodeHtml(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return WebUtility.HtmlDecode(text);
    }

    /// <summary>
    /// Parses an album's creation date and optional time using exact formats and the invariant
    /// culture. Blank dates, or text matching none of the formats, give null. The result has
    /// Unspecified kind, and no time-zone conversion is made.
    /// </summary>
    private static DateTime? ParseAlbumCreatedAt(string? date, string? time)
    {
        if (string.IsNullOrWhiteSpace(date)) return null;
        var dateFormats = new[] { "yyyy.MM.dd", "yyyy-MM-dd", "yyyy/MM/dd", "dd.MM.yyyy" };
        var timeFormats = new[] { "HH:mm:ss", "H:mm:ss", "HH:mm", "H:mm" };
        var d = date.Trim();
        var t = time?.Trim();
        if (!string.IsNullOrEmpty(t))
        {
            var formats = new List<string>();
            foreach (var df in dateFormats)
                foreach (var tf in timeFormats)
                    formats.Add(df + " " + tf);
            // With a time present, all 16 pairs (4 date formats × 4 time formats, joined by one
            // space) are tried; e.g. a time "9:05" after a dotted year-first date matches the pair
            // "yyyy.MM.dd H:mm".
            if (DateTime.TryParseExact(d + " " + t, formats.ToArray(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var full))
                return full;
        }
        // Also reached when the combined text fails, so a malformed time degrades to midnight of
        // the given date rather than null.
        if (DateTime.TryParseExact(d, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var onlyDate))
            return onlyDate;
        return null;
    }

    /// <summary>
    /// Fetches one page of the account's albums. page and perPage go straight into the path, e.g.
    /// page 2 with perPage 500 requests /album/my/2/500.
    /// </summary>
    public async Task<(List<AlbumInfo>? Albums, string? Error, int TotalCount)> GetMyAlbumsAsync(
        string secretKey,
        int page = 1,
        int perPage = 500,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var url = $"{BaseUrl}/album/my/{page}/{perPage}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);

            var response = await _httpClient.SendAsync(request, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? $"Ошибка сервера: {response.StatusCode}. Ответ: {Truncate(responseContent)}";
                return (null, errMsg, 0);
            }

            // Unlike the profile and upload paths, a parse failure here is not caught locally; it
            // reaches the outer catch and returns the parser's message with no albums.
            var json = JObject.Parse(responseContent);

            if (!(json["success"]?.Value<bool>() ?? false))
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? "Неизвестная ошибка. Ответ: " + Truncate(responseContent);
                return (null, errMsg, 0);
            }

            // A missing or non-array albums field leaves the list empty, with no error.
            var albumsArray = json["albums"] as JArray;
            var albums = new List<AlbumInfo>();

            if (albumsArray != null)
            {
                foreach (var item in albumsArray)
                {
                    // A missing or null image_count gives 0. Name and description are
                    // HTML-decoded, and the other fields are kept exactly as sent.
                    albums.Add(new AlbumInfo
                    {
                        Id = item["id"]?.Value<string>(),
                        Name = DecodeHtml(item["name"]?.Value<string>()),
                        Description = DecodeHtml(item["description"]?.Value<string>()),
                        Privacy = item["privacy"]?.Value<string>(),
                        ImageCount = item["image_count"]?.Value<int?>() ?? 0,
                        Link = item["link"]?.Value<string>(),
                        Password = item["password"]?.Value<string>(),
                        CreatedAt = ParseAlbumCreatedAt(item["create_date"]?.Value<string>(), item["create_time"]?.Value<string>())
                    });
                }
            }

            // The total counts all of the account's albums, not just this page, and is 0 when
            // pagination is missing.
            var totalCount = json["pagination"]?["total"]?.Value<int>() ?? 0;
            return (albums, null, totalCount);
        }
        catch (Exception ex)
        {
            return (null, ex.Message, 0);
        }
    }

    /// <summary>
    /// Lists albums from /album/list, where the items sit under data rather than albums. Only id,
    /// name, image count and date are mapped, and the time is passed as null, so only date-only
    /// formats are tried. A non-array data gives an empty list.
    /// </summary>
    public async Task<(List<AlbumInfo>? Albums, string? Error)> GetAllAlbumsAsync(
        string secretKey,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var url = BaseUrl + "/album/list";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);

            var response = await _httpClient.SendAsync(request, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? $"Ошибка сервера: {response.StatusCode}. Ответ: {Truncate(responseContent)}";
                return (null, errMsg);
            }

            var json = JObject.Parse(responseContent);
            if (!(json["success"]?.Value<bool>() ?? false))
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? "Неизвестная ошибка. Ответ: " + Truncate(responseContent);
                return (null, errMsg);
            }

            var albums = new List<AlbumInfo>();
            if (json["data"] is JArray dataArr)
            {
                foreach (var item in dataArr)
                {
                    albums.Add(new AlbumInfo
                    {
                        Id = item["id"]?.Value<string>(),
                        Name = DecodeHtml(item["name"]?.Value<string>()),
                        ImageCount = item["image_count"]?.Value<int?>() ?? 0,
                        CreatedAt = ParseAlbumCreatedAt(item["create_date"]?.Value<string>(), null)
                    });
                }
            }

            return (albums, null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Creates an album with a regular multipart form. album_name and album_type are always sent,
    /// and album_desc only when non-empty. album_pass is sent only when the type is exactly
    /// "secret" (case-sensitive) and a password is given. On success the new id comes from data.id
    /// and may be null if the server omits it, while Error stays null.
    /// </summary>
    public async Task<(string? AlbumId, string? Error)> CreateAlbumAsync(
        string name,
        string? description,
        string albumType,
        string? password,
        string secretKey,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var url = $"{BaseUrl}/album";
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);

            using var form = new MultipartFormDataContent();
            form.Add(new StringContent(name), "album_name");
            if (!string.IsNullOrEmpty(description))
                form.Add(new StringContent(description), "album_desc");
            form.Add(new StringContent(albumType), "album_type");
            if (albumType == "secret" && !string.IsNullOrEmpty(password))
                form.Add(new StringContent(password), "album_pass");

            request.Content = form;

            var response = await _httpClient.SendAsync(request, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? $"Ошибка сервера: {response.StatusCode}. Ответ: {Truncate(responseContent)}";
                // Error texts on both failure paths pass through LocalizeDuplicateAlbumNameError,
                // so a duplicate-name rejection shows the Russian message whatever the status
                // code.
                return (null, LocalizeDuplicateAlbumNameError(errMsg));
            }

            JObject json;
            try
            {
                json = JObject.Parse(responseContent);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return (null, "Некорректный ответ сервера (не JSON). Ответ: " + Truncate(responseContent));
            }

            if (!(json["success"]?.Value<bool>() ?? false))
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? "Неизвестная ошибка. Ответ: " + Truncate(responseContent);
                return (null, LocalizeDuplicateAlbumNameError(errMsg));
            }

            var albumId = json["data"]?["id"]?.Value<string>();
            return (albumId, null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>Сервер возвращает английскую ошибку; в интерфейсе показываем по-русски до всех остальных отображений.</summary>
    private static string LocalizeDuplicateAlbumNameError(string error)
    {
        // Both substrings are matched case-insensitively, so a message such as "Album already
        // exists" maps to the Russian text. Anything else, including the status-code fallback
        // text, is returned unchanged.
        if (error.Contains("already exist", StringComparison.OrdinalIgnoreCase)
            && error.Contains("album", StringComparison.OrdinalIgnoreCase))
            return "Альбом с таким названием уже существует.";
        return error;
    }

    /// <summary>
    /// Updates an album with PUT /album/{id}. Unlike CreateAlbumAsync it also skips an empty name
    /// and an empty type, so only the supplied fields are sent. The multipart body is written by
    /// hand as text and sent with an explicit Content-Type that carries the boundary.
    /// </summary>
    public async Task<(bool Success, string? Error)> EditAlbumAsync(
        string albumId,
        string name,
        string? description,
        string albumType,
        string? password,
        string secretKey,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var url = BaseUrl + "/album/" + albumId;
            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);

            // Fields are collected first so that empty inputs can be left out; the password is
            // added only when the type is exactly "secret".
            var fields = new List<(string key, string value)>();
            if (!string.IsNullOrEmpty(name))
                fields.Add(("album_name", name));
            if (!string.IsNullOrEmpty(description))
                fields.Add(("album_desc", description));
            if (!string.IsNullOrEmpty(albumType))
                fields.Add(("album_type", albumType));
            if (albumType == "secret" && !string.IsNullOrEmpty(password))
                fields.Add(("album_pass", password));

            // A new boundary for each request: the fixed prefix plus a GUID in "N" format (32 hex
            // digits, no dashes), which makes a clash with a field value unlikely.
            var boundary = "----ImageBanUploaderBoundary" + Guid.NewGuid().ToString("N");
            var body = new StringBuilder();
            foreach (var (key, value) in fields)
            {
                // Each part is a delimiter line, a Content-Disposition header naming the field, an
                // empty line, and then the value written as is; the whole body is encoded as UTF-8
                // below.
                body.Append($"--{boundary}\r\n");
                body.Append($"Content-Disposition: form-data; name=\"{key}\"\r\n\r\n");
                body.Append($"{value}\r\n");
            }
            // The closing delimiter ends with two dashes; when every input is empty, the body is
            // this line alone.
            body.Append($"--{boundary}--\r\n");

            var byteContent = new ByteArrayContent(Encoding.UTF8.GetBytes(body.ToString()));
            // TryAddWithoutValidation sets the header verbatim, boundary parameter included, on
            // the content headers.
            byteContent.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);
            request.Content = byteContent;

            var response = await _httpClient.SendAsync(request, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? $"Ошибка сервера: {response.StatusCode}. Ответ: {Truncate(responseContent)}";
                return (false, LocalizeDuplicateAlbumNameError(errMsg));
            }

            JObject json;
            try
            {
                json = JObject.Parse(responseContent);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return (false, "Некорректный ответ сервера (не JSON). Ответ: " + Truncate(responseContent));
            }

            if (!(json["success"]?.Value<bool>() ?? false))
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? "Неизвестная ошибка. Ответ: " + Truncate(responseContent);
                return (false, LocalizeDuplicateAlbumNameError(errMsg));
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Deletes an album with DELETE /album/{id}. A 2xx status with a malformed body ends in the
    /// catch with the parser's message, so success requires both the status and success=true.
    /// </summary>
    public async Task<(bool Success, string? Error)> DeleteAlbumAsync(string albumId, string secretKey, CancellationToken cancellationToken = default)
    {
        try
        {
            var url = BaseUrl + "/album/" + albumId;
            using var request = new HttpRequestMessage(HttpMethod.Delete, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);

            var response = await _httpClient.SendAsync(request, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? $"Ошибка сервера: {response.StatusCode}. Ответ: {Truncate(responseContent)}";
                return (false, errMsg);
            }

            var json = JObject.Parse(responseContent);
            if (!(json["success"]?.Value<bool>() ?? false))
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? "Неизвестная ошибка. Ответ: " + Truncate(responseContent);
                return (false, errMsg);
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Returns one page of the account's images from /image/my/{page}/{perPage}, 20 per page by
    /// default. Items are mapped by MapImage, and the total comes from pagination.total, or 0 when
    /// it is absent.
    /// </summary>
    public async Task<(List<ImageInfo>? Images, string? Error, int TotalCount)> GetMyImagesAsync(
        string secretKey,
        int page = 1,
        int perPage = 20,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var url = $"{BaseUrl}/image/my/{page}/{perPage}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);

            var response = await _httpClient.SendAsync(request, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? $"Ошибка сервера: {response.StatusCode}. Ответ: {Truncate(responseContent)}";
                return (null, errMsg, 0);
            }

            var json = JObject.Parse(responseContent);

            if (!(json["success"]?.Value<bool>() ?? false))
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? "Неизвестная ошибка. Ответ: " + Truncate(responseContent);
                return (null, errMsg, 0);
            }

            // Items are read only from a top-level images array here; GetAlbumImagesAsync also
            // looks under data.
            var imagesArray = json["images"] as JArray;
            var images = new List<ImageInfo>();

            if (imagesArray != null)
            {
                foreach (var item in imagesArray)
                {
                    images.Add(MapImage(item));
                }
            }

            var totalCount = json["pagination"]?["total"]?.Value<int>() ?? 0;
            return (images, null, totalCount);
        }
        catch (Exception ex)
        {
            return (null, ex.Message, 0);
        }
    }

    public async Task<(List<ImageInfo>? Images, string? Error, int TotalCount)> GetAlbumImagesAsync(
        string albumId,
        string secretKey,
        int page = 1,
        int perPage = 20,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The album id, page and perPage go into the path, e.g. /album/{albumId}/images/1/20
            // with the default paging.
            var url = $"{BaseUrl}/album/{albumId}/images/{page}/{perPage}";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);

            var response = await _httpClient.SendAsync(request, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? $"Ошибка сервера: {response.StatusCode}. Ответ: {Truncate(responseContent)}";
                return (null, errMsg, 0);
            }

            var json = JObject.Parse(responseContent);

            if (!(json["success"]?.Value<bool>() ?? false))
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? "Неизвестная ошибка. Ответ: " + Truncate(responseContent);
                return (null, errMsg, 0);
            }

            // Image arrays are looked for in four places, and the first array found wins: images,
            // data.images, image, data.image. If none of them is an array, the page is empty.
            var imagesArray = json["images"] as JArray
                ?? json["data"]?["images"] as JArray
                ?? json["image"] as JArray
                ?? json["data"]?["image"] as JArray;

            var images = new List<ImageInfo>();

            if (imagesArray != null)
            {
                foreach (var item in imagesArray)
                {
                    images.Add(MapImage(item));
                }
            }

            // The total falls back through pagination.total, a top-level image_count,
            // data.image_count and finally the number of items on this page. A response with 20
            // items and no count fields therefore reports 20, even if the album holds more.
            var totalCount = json["pagination"]?["total"]?.Value<int>()
                ?? json["image_count"]?.Value<int?>()
                ?? json["data"]?["image_count"]?.Value<int?>()
                ?? images.Count;
            return (images, null, totalCount);
        }
        catch (Exception ex)
        {
            return (null, ex.Message, 0);
        }
    }

    /// <summary>Количество загруженных изображений аккаунта.</summary>
    public Task<(int? TotalImages, string? Error)> GetImagesCountAsync(string secretKey, CancellationToken cancellationToken = default)
        => GetAccountCountAsync("images", secretKey, cancellationToken);

    /// <summary>Количество альбомов аккаунта.</summary>
    public Task<(int? TotalAlbums, string? Error)> GetAlbumsCountAsync(string secretKey, CancellationToken cancellationToken = default)
        => GetAccountCountAsync("albums", secretKey, cancellationToken);

    /// <summary>
    /// Shared by both counters: the resource is inserted into /account/me/{resource}/count, so
    /// "images" requests /account/me/images/count. The count is data read through ParseLong, so a
    /// number and a numeric string both work, and a missing or unparseable value gives 0 with no
    /// error.
    /// </summary>
    private async Task<(int? Count, string? Error)> GetAccountCountAsync(string resource, string secretKey, CancellationToken cancellationToken)
    {
        try
        {
            var url = BaseUrl + "/account/me/" + resource + "/count";
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);

            var response = await _httpClient.SendAsync(request, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? $"Ошибка сервера: {response.StatusCode}. Ответ: {Truncate(responseContent)}";
                return (null, errMsg);
            }

            var json = JObject.Parse(responseContent);
            if (!(json["success"]?.Value<bool>() ?? false))
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? "Неизвестная ошибка. Ответ: " + Truncate(responseContent);
                return (null, errMsg);
            }

            var count = (int)ParseLong(json["data"]);
            return (count, null);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Adds images to an album through the same PUT /album/{id} endpoint as EditAlbumAsync, but the
    /// body holds a single images field. The body is built by hand with a new GUID boundary, in the
    /// same way.
    /// </summary>
    public async Task<(bool Success, string? Error)> MoveImagesToAlbumAsync(
        string albumId,
        IEnumerable<string> imageIds,
        string secretKey,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var url = BaseUrl + "/album/" + albumId;
            using var request = new HttpRequestMessage(HttpMethod.Put, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);

            var boundary = "----ImageBanUploaderBoundary" + Guid.NewGuid().ToString("N");
            // Ids are joined with commas, e.g. "a1" and "b2" become "a1,b2"; an empty sequence
            // sends an empty value.
            var imagesValue = string.Join(",", imageIds);
            var body = $"--{boundary}\r\nContent-Disposition: form-data; name=\"images\"\r\n\r\n{imagesValue}\r\n--{boundary}--\r\n";
            var byteContent = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
            byteContent.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);
            request.Content = byteContent;

            var response = await _httpClient.SendAsync(request, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? $"Ошибка сервера: {response.StatusCode}. Ответ: {Truncate(responseContent)}";
                return (false, errMsg);
            }

            var json = JObject.Parse(responseContent);
            if (!(json["success"]?.Value<bool>() ?? false))
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? "Неизвестная ошибка. Ответ: " + Truncate(responseContent);
                return (false, errMsg);
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Removes images from an album with POST /album/{id}/delete_images, using the same hand-built,
    /// comma-separated images field as MoveImagesToAlbumAsync.
    /// </summary>
    public async Task<(bool Success, string? Error)> RemoveImagesFromAlbumAsync(
        string albumId,
        IEnumerable<string> imageIds,
        string secretKey,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var url = BaseUrl + "/album/" + albumId + "/delete_images";
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);

            var boundary = "----ImageBanUploaderBoundary" + Guid.NewGuid().ToString("N");
            var imagesValue = string.Join(",", imageIds);
            var body = $"--{boundary}\r\nContent-Disposition: form-data; name=\"images\"\r\n\r\n{imagesValue}\r\n--{boundary}--\r\n";
            var byteContent = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
            byteContent.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);
            request.Content = byteContent;

            var response = await _httpClient.SendAsync(request, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? $"Ошибка сервера: {response.StatusCode}. Ответ: {Truncate(responseContent)}";
                return (false, errMsg);
            }

            // A 2xx response with an empty or whitespace-only body counts as success here, before
            // JSON parsing would throw on it.
            if (string.IsNullOrWhiteSpace(responseContent))
                return (true, null);

            var json = JObject.Parse(responseContent);
            if (!(json["success"]?.Value<bool>() ?? false))
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? "Неизвестная ошибка. Ответ: " + Truncate(responseContent);
                return (false, errMsg);
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Deletes a single image with DELETE /image/delete/{id}; success needs both a 2xx status and
    /// success=true in the JSON body.
    /// </summary>
    public async Task<(bool Success, string? Error)> DeleteImageAsync(string imageId, string secretKey, CancellationToken cancellationToken = default)
    {
        try
        {
            var url = BaseUrl + "/image/delete/" + imageId;
            using var request = new HttpRequestMessage(HttpMethod.Delete, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);

            var response = await _httpClient.SendAsync(request, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? $"Ошибка сервера: {response.StatusCode}. Ответ: {Truncate(responseContent)}";
                return (false, errMsg);
            }

            var json = JObject.Parse(responseContent);
            if (!(json["success"]?.Value<bool>() ?? false))
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? "Неизвестная ошибка. Ответ: " + Truncate(responseContent);
                return (false, errMsg);
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Marks or unmarks a favourite by choosing the path segment: true posts to
    /// /image/{id}/favorite, and false to /image/{id}/unfavorite. The POST carries no body.
    /// </summary>
    public async Task<(bool Success, string? Error)> SetFavoriteAsync(string imageId, bool favorite, string secretKey, CancellationToken cancellationToken = default)
    {
        try
        {
            var url = $"{BaseUrl}/image/{imageId}/{(favorite ? "favorite" : "unfavorite")}";
            using var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);

            var response = await _httpClient.SendAsync(request, cancellationToken);
            var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? $"Ошибка сервера: {response.StatusCode}. Ответ: {Truncate(responseContent)}";
                return (false, errMsg);
            }

            var json = JObject.Parse(responseContent);
            if (!(json["success"]?.Value<bool>() ?? false))
            {
                var errMsg = ExtractErrorMessage(responseContent)
                    ?? "Неизвестная ошибка. Ответ: " + Truncate(responseContent);
                return (false, errMsg);
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Downloads a preview with a plain GET and no Authorization header, returning the raw bytes. A
    /// linked token source cancels when timeoutSeconds pass or when the caller cancels, whichever
    /// comes first; the client's own 180 s timeout still applies but is longer.
    /// </summary>
    public async Task<(byte[]? ImageData, string? Error)> FetchPreviewImageAsync(
        string previewUrl,
        int timeoutSeconds = 12,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The clock starts here, so the limit covers connecting, receiving headers and reading
            // the body together: 12 s in total by default.
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            var response = await _httpClient.GetAsync(previewUrl, cts.Token);
            if (!response.IsSuccessStatusCode)
                return (null, $"Ошибка загрузки: {response.StatusCode}");
            var data = await response.Content.ReadAsByteArrayAsync(cts.Token);
            return (data, null);
        }
        catch (OperationCanceledException)
        {
            // Reached by the per-call timeout, by caller cancellation and by the client timeout
            // alike, since TaskCanceledException derives from OperationCanceledException, so all
            // three report the same timeout text.
            return (null, "Превышен timeout");
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Maps one image object from the upload, account-list and album-list responses. Link and
    /// ImageUrl both come from link. PreviewUrl prefers url_thumb and falls back to link. Name
    /// prefers img_name and falls back to name, while ServerFileName always takes name. A missing
    /// size or view count becomes 0, a missing favorite flag becomes false, and CreatedAt comes
    /// from ParseDate.
    /// </summary>
    private static ImageInfo MapImage(JToken item)
    {
        return new ImageInfo
        {
            Id = item["id"]?.Value<string>(),
            Link = item["link"]?.Value<string>(),
            ImageUrl = item["link"]?.Value<string>(),
            PreviewUrl = item["url_thumb"]?.Value<string>() ?? item["link"]?.Value<string>(),
            Size = item["size"]?.Value<int?>() ?? 0,
            Name = item["img_name"]?.Value<string>() ?? item["name"]?.Value<string>(),
            Server = item["server"]?.Value<string>(),
            ServerFileName = item["name"]?.Value<string>(),
            ShortLink = item["short_link"]?.Value<string>(),
            Views = item["views"]?.Value<int?>() ?? 0,
            Favorite = item["favorite"]?.Value<bool?>() ?? false,
            CreatedAt = ParseDate(item["date"]?.Value<string>())
        };
    }

    /// <summary>
    /// Reads a number that the API may send either as a JSON number or as a string. Numeric tokens
    /// convert directly, and strings are parsed as invariant integers: "1024" gives 1024, while
    /// "1.5", "abc" or a missing token give 0.
    /// </summary>
    private static long ParseLong(JToken? token)
    {
        if (token == null) return 0;
        if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float)
            return token.Value<long>();
        if (!long.TryParse(token.Value<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return 0;
        return value;
    }

    /// <summary>
    /// Parses the image date with the exact pattern "yyyy.MM.dd". An empty or differently shaped
    /// value falls back to the current UTC time, so CreatedAt is never null. A parsed value has
    /// Unspecified kind, while the fallback is UTC.
    /// </summary>
    private static DateTime ParseDate(string? date)
    {
        // Формат у API: 2026.02.22
        if (!string.IsNullOrEmpty(date) &&
            DateTime.TryParseExact(date, "yyyy.MM.dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
        {
            return value;
        }

        return DateTime.UtcNow;
    }

    /// <summary>
    /// An empty text gives null at once. Otherwise the exact pattern is tried first, then a lenient
    /// parse, and if both fail the result is null.
    /// </summary>
    private static DateTime? ParseTariffExpire(string? tariffExpire)
    {
        if (string.IsNullOrEmpty(tariffExpire)) return null;

        // Чаще API возвращает ISO формат: 2026-06-03 13:32:06
        if (DateTime.TryParseExact(tariffExpire, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
            return value;

        // The lenient parse with the invariant culture accepts other common shapes, such as ISO
        // 8601 text with a T separator.
        if (DateTime.TryParse(tariffExpire, CultureInfo.InvariantCulture, DateTimeStyles.None, out var valueLoose))
            return valueLoose;

        return null;
    }

    /// <summary>
    /// Pulls a readable error from a JSON body, trying error.message (when error is an object),
    /// then error as a plain string, then a top-level message. Any parse or conversion failure, a
    /// non-JSON body included, returns null, so callers fall back to their own status-based text.
    /// </summary>
    private static string? ExtractErrorMessage(string content)
    {
        try
        {
            var json = JObject.Parse(content);
            return (json["error"] as JObject)?["message"]?.Value<string>()
                ?? json["error"]?.Value<string>()
                ?? json["message"]?.Value<string>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns error.code as text; a numeric code becomes its digits, e.g. 404 gives "404". A
    /// missing code, an error value that is not an object, or a non-JSON body gives null.
    /// </summary>
    private static string? ExtractErrorCode(string content)
    {
        try
        {
            var json = JObject.Parse(content);
            return json["error"]?["code"]?.Value<string>();
        }
        catch
        {
            return null;
        }
    }
}
