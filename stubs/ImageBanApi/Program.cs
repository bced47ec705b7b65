// STAND-IN, not the real service: a small in-memory replacement of the imageban.ru API v1, written from the
// calls of ImageBanUploader's ApiClient, so that the program and its tests run without imageban.ru.
// It keeps accounts, images (their bytes too) and albums in memory until it stops.
// Start:  dotnet run --project stubs/ImageBanApi -- --urls http://127.0.0.1:5080 --keys "my-secret-key=Тестовый аккаунт"
// (--keys: the Secret Keys it accepts, "key=display name" separated by ';'; or the environment variable IMAGEBAN_STUB_KEYS).
// The program then talks to it with IMAGEBAN_API_URL=http://127.0.0.1:5080/v1.
using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.StaticFiles;

ImageBanApi.StandIn.Build(args).Run();

namespace ImageBanApi
{
    public static class StandIn
    {
        private static readonly HttpClient Downloader = new() { Timeout = TimeSpan.FromSeconds(30) };

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var keys = app.Configuration["keys"] ?? Environment.GetEnvironmentVariable("IMAGEBAN_STUB_KEYS") ?? "";
            var accounts = keys.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select((pair, i) => new Account((i + 1).ToString(CultureInfo.InvariantCulture), pair.Split('=', 2)[0], pair.Split('=', 2).ElementAtOrDefault(1) ?? "user" + (i + 1)))
                .ToDictionary(a => a.Key);
            var files = new Dictionary<string, Image>();
            var sync = new object();

            app.MapPost("/v1/check-api", async (HttpRequest req) =>
            {
                var form = await req.ReadFormAsync();
                return Results.Json(new { success = true, data = accounts.ContainsKey(form["secret_key"].ToString()) ? "true" : "false" });
            });

            // Every /v1 call but check-api needs a known Bearer key; the form is read before the store is locked.
            var authed = app.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
            {
                var req = context.HttpContext.Request;
                var auth = req.Headers.Authorization.ToString();
                var key = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth["Bearer ".Length..] : "";
                if (!accounts.TryGetValue(key, out var account))
                    return Error(401, "Invalid secret key");
                context.HttpContext.Items[nameof(Account)] = account;
                if (req.HasFormContentType)
                    await req.ReadFormAsync();
                return await next(context);
            });
            var v1 = authed.MapGroup("").AddEndpointFilter((context, next) =>
            {
                lock (sync)
                    return next(context);
            });

            v1.MapGet("/account/me/profile", (HttpContext ctx) =>
            {
                var a = Acc(ctx);
                return Ok(new { id = a.Id, login = a.Name, display_name = a.Name, total_size = a.Images.Sum(i => (long)i.Bytes.Length) });
            });
            v1.MapGet("/account/me/images/count", (HttpContext ctx) => Ok(Acc(ctx).Images.Count));
            v1.MapGet("/account/me/albums/count", (HttpContext ctx) => Ok(Acc(ctx).Albums.Count));

            // Upload: a file in "image" or an address in "url" that the stand-in downloads itself.
            authed.MapPost("", async (HttpContext ctx) =>
            {
                var form = ctx.Request.Form;
                byte[] bytes;
                string original;
                if (form.Files["image"] is { } file)
                {
                    using var ms = new MemoryStream();
                    await file.CopyToAsync(ms);
                    bytes = ms.ToArray();
                    original = file.FileName;
                }
                else if (Uri.TryCreate(form["url"].ToString(), UriKind.Absolute, out var url))
                {
                    try
                    {
                        bytes = await Downloader.GetByteArrayAsync(url);
                    }
                    catch (Exception ex)
                    {
                        return Error(400, "Could not download the image: " + ex.Message);
                    }
                    original = Path.GetFileName(url.AbsolutePath);
                }
                else
                    return Error(400, "No image or url given");

                lock (sync)
                {
                    var a = Acc(ctx);
                    var album = form["album"].ToString();
                    if (album.Length > 0 && FindAlbum(a, album) == null)
                        return Error(404, "Album not found");
                    var id = NewId();
                    var name = form["name"].ToString();
                    var image = new Image(id, id + Path.GetExtension(original).ToLowerInvariant(), name.Length > 0 ? name : original, bytes, DateTime.Now)
                    {
                        AlbumId = album.Length > 0 ? album : null
                    };
                    a.Images.Add(image);
                    files[image.FileName] = image;
                    return Ok(new[] { ImageJson(ctx.Request, image) });
                }
            });

            v1.MapGet("/image/my/{page:int}/{perPage:int}", (HttpContext ctx, int page, int perPage) =>
                ImagesPage(ctx.Request, Acc(ctx).Images, page, perPage));
            v1.MapGet("/album/{id}/images/{page:int}/{perPage:int}", (HttpContext ctx, string id, int page, int perPage) =>
                FindAlbum(Acc(ctx), id) is null ? Error(404, "Album not found")
                    : ImagesPage(ctx.Request, Acc(ctx).Images.Where(i => i.AlbumId == id), page, perPage));

            v1.MapDelete("/image/delete/{id}", (HttpContext ctx, string id) =>
            {
                var image = FindImage(Acc(ctx), id);
                if (image == null)
                    return Error(404, "Image not found");
                Acc(ctx).Images.Remove(image);
                files.Remove(image.FileName);
                return Ok(true);
            });
            foreach (var action in new[] { "favorite", "unfavorite" })
            {
                v1.MapPost("/image/{id}/" + action, (HttpContext ctx, string id) =>
                {
                    var image = FindImage(Acc(ctx), id);
                    if (image == null)
                        return Error(404, "Image not found");
                    image.Favorite = action == "favorite";
                    return Ok(true);
                });
            }

            v1.MapPost("/album", (HttpContext ctx) =>
            {
                var a = Acc(ctx);
                var form = ctx.Request.Form;
                var name = form["album_name"].ToString().Trim();
                if (name.Length == 0)
                    return Error(400, "Album name is required");
                var album = new Album(NewId(), DateTime.Now) { Name = name };
                var error = ApplyAlbumFields(a, album, form);
                if (error != null)
                    return error;
                a.Albums.Add(album);
                return Ok(new { id = album.Id });
            });
            v1.MapGet("/album/my/{page:int}/{perPage:int}", (HttpContext ctx, int page, int perPage) =>
            {
                var a = Acc(ctx);
                var albums = Enumerable.Reverse(a.Albums).Skip((page - 1) * perPage).Take(perPage).Select(x => new
                {
                    id = x.Id,
                    name = x.Name,
                    description = x.Description,
                    privacy = x.Type,
                    image_count = a.Images.Count(i => i.AlbumId == x.Id),
                    link = $"{Origin(ctx.Request)}/a/{x.Id}",
                    password = x.Password,
                    create_date = x.Created.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture),
                    create_time = x.Created.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                });
                return Results.Json(new { success = true, albums, pagination = new { total = a.Albums.Count } });
            });
            v1.MapGet("/album/list", (HttpContext ctx) =>
            {
                var a = Acc(ctx);
                return Ok(a.Albums.OrderBy(x => x.Name).Select(x => new
                {
                    id = x.Id,
                    name = x.Name,
                    image_count = a.Images.Count(i => i.AlbumId == x.Id),
                    create_date = x.Created.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture)
                }));
            });
            // Edits the album, or, with "images", moves those images into it.
            v1.MapPut("/album/{id}", (HttpContext ctx, string id) =>
            {
                var a = Acc(ctx);
                var album = FindAlbum(a, id);
                if (album == null)
                    return Error(404, "Album not found");
                var form = ctx.Request.Form;
                if (!form.ContainsKey("images"))
                    return ApplyAlbumFields(a, album, form) ?? Ok(true);
                var images = ImagesOf(a, form["images"].ToString());
                if (images == null)
                    return Error(404, "Image not found");
                images.ForEach(i => i.AlbumId = id);
                return Ok(true);
            });
            v1.MapPost("/album/{id}/delete_images", (HttpContext ctx, string id) =>
            {
                var a = Acc(ctx);
                if (FindAlbum(a, id) == null)
                    return Error(404, "Album not found");
                var images = ImagesOf(a, ctx.Request.Form["images"].ToString());
                if (images == null)
                    return Error(404, "Image not found");
                images.Where(i => i.AlbumId == id).ToList().ForEach(i => i.AlbumId = null);
                return Ok(true);
            });
            v1.MapDelete("/album/{id}", (HttpContext ctx, string id) =>
            {
                var a = Acc(ctx);
                var album = FindAlbum(a, id);
                if (album == null)
                    return Error(404, "Album not found");
                a.Albums.Remove(album);
                a.Images.Where(i => i.AlbumId == id).ToList().ForEach(i => i.AlbumId = null);
                return Ok(true);
            });

            // The stored bytes: the image link (counts a view), its thumbnail, and the short link.
            var types = new FileExtensionContentTypeProvider();
            IResult Serve(string file, bool view)
            {
                lock (sync)
                {
                    if (!files.TryGetValue(file, out var image))
                        return Results.NotFound();
                    if (view)
                        image.Views++;
                    return Results.File(image.Bytes, types.TryGetContentType(file, out var type) ? type : "application/octet-stream");
                }
            }
            app.MapGet("/i/{file}", (string file) => Serve(file, true));
            app.MapGet("/thumbs/{file}", (string file) => Serve(file, false));
            app.MapGet("/s/{id}", (string id) =>
            {
                lock (sync)
                    return files.Values.FirstOrDefault(i => i.Id == id) is { } image ? Results.Redirect("/i/" + image.FileName) : Results.NotFound();
            });
            // The album's page (its publication link): the album's images.
            app.MapGet("/a/{id}", (HttpRequest req, string id) =>
            {
                lock (sync)
                {
                    var owner = accounts.Values.FirstOrDefault(a => FindAlbum(a, id) != null);
                    if (owner == null)
                        return Results.NotFound();
                    var images = owner.Images.Where(i => i.AlbumId == id).Select(i => $"<a href=\"/i/{i.FileName}\"><img src=\"/thumbs/{i.FileName}\" alt=\"{WebUtility.HtmlEncode(i.DisplayName)}\"></a>");
                    return Results.Content($"<html><body><h1>{WebUtility.HtmlEncode(FindAlbum(owner, id)!.Name)}</h1>{string.Concat(images)}</body></html>", "text/html; charset=utf-8");
                }
            });
            return app;
        }

        private static Account Acc(HttpContext ctx) => (Account)ctx.Items[nameof(Account)]!;

        private static Image? FindImage(Account a, string id) => a.Images.FirstOrDefault(i => i.Id == id);

        private static Album? FindAlbum(Account a, string id) => a.Albums.FirstOrDefault(x => x.Id == id);

        /// <summary>The account's images with the comma-separated ids, or null when one is not the account's.</summary>
        private static List<Image>? ImagesOf(Account a, string ids)
        {
            var wanted = ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToList();
            var images = a.Images.Where(i => wanted.Contains(i.Id)).ToList();
            return wanted.Count > 0 && images.Count == wanted.Count ? images : null;
        }

        private static IResult? ApplyAlbumFields(Account a, Album album, IFormCollection form)
        {
            var name = form["album_name"].ToString().Trim();
            if (name.Length > 0 && a.Albums.Any(x => x != album && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                return Error(400, "An album with this name already exists");
            var type = form["album_type"].ToString();
            if (type.Length > 0 && type is not ("public" or "hidden" or "secret"))
                return Error(400, "Unknown album type: " + type);
            if (name.Length > 0)
                album.Name = name;
            if (form.ContainsKey("album_desc"))
                album.Description = form["album_desc"].ToString();
            if (type.Length > 0)
                album.Type = type;
            if (form.ContainsKey("album_pass"))
                album.Password = form["album_pass"].ToString();
            if (album.Type != "secret")
                album.Password = null;
            return null;
        }

        private static IResult ImagesPage(HttpRequest req, IEnumerable<Image> images, int page, int perPage)
        {
            var all = images.Reverse().ToList(); // newest first
            var pageImages = all.Skip((Math.Max(page, 1) - 1) * perPage).Take(perPage).Select(i => ImageJson(req, i));
            return Results.Json(new { success = true, images = pageImages, pagination = new { total = all.Count, page, per_page = perPage } });
        }

        private static object ImageJson(HttpRequest req, Image i) => new
        {
            id = i.Id,
            name = i.FileName,
            img_name = i.DisplayName,
            link = $"{Origin(req)}/i/{i.FileName}",
            url_thumb = $"{Origin(req)}/thumbs/{i.FileName}",
            server = req.Host.Value,
            short_link = $"{Origin(req)}/s/{i.Id}",
            size = i.Bytes.Length,
            views = i.Views,
            favorite = i.Favorite,
            date = i.Uploaded.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture)
        };

        private static string Origin(HttpRequest req) => $"{req.Scheme}://{req.Host}";

        private static string NewId() => Guid.NewGuid().ToString("N")[..10];

        private static IResult Ok(object data) => Results.Json(new { success = true, data });

        private static IResult Error(int status, string message) =>
            Results.Json(new { success = false, error = new { code = status, message } }, statusCode: status);

        private sealed record Account(string Id, string Key, string Name)
        {
            public List<Image> Images { get; } = new();
            public List<Album> Albums { get; } = new();
        }

        private sealed record Image(string Id, string FileName, string DisplayName, byte[] Bytes, DateTime Uploaded)
        {
            public string? AlbumId { get; set; }
            public int Views { get; set; }
            public bool Favorite { get; set; }
        }

        private sealed record Album(string Id, DateTime Created)
        {
            public string Name { get; set; } = "";
            public string? Description { get; set; }
            public string Type { get; set; } = "hidden";
            public string? Password { get; set; }
        }
    }
}
