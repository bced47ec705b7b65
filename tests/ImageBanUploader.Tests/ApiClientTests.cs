using ImageBanUploader.Models;
using ImageBanUploader.Services;

namespace ImageBanUploader.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel. All of them share one account, so a
/// concurrent upload would upset the "before" readings and totals checked below.
/// </summary>
[Collection("api")]
public class ApiClientTests
{
    private const string Key = StandInFixture.Key;
    private static ApiClient Api => ServiceLocator.ApiClient;

    /// <summary>
    /// Each call gets its own new temp directory, so a name can be reused without clashes. The
    /// bytes run 0..255 and wrap, so the file has exactly size bytes.
    /// </summary>
    private static string TempImage(int size, string name = "photo.png")
    {
        var dir = Directory.CreateTempSubdirectory("imageban-tests").FullName;
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
        return path;
    }

    /// <summary>
    /// Asserting here makes a failed upload fail its test at this point instead of at a later null
    /// dereference.
    /// </summary>
    private static async Task<ImageInfo> Upload(int size = 1000, string? albumId = null)
    {
        var (image, error, _) = await Api.UploadFileAsync(TempImage(size), Key, albumId: albumId);
        Assert.Null(error);
        return image!;
    }

    [Fact]
    public async Task CheckApi_AcceptsTheAccountKeyAndRefusesAnother()
    {
        var (ok, _, error, networkError) = await Api.CheckApiAsync(Key);
        Assert.True(ok);
        Assert.Null(error);
        Assert.False(networkError);

        (ok, _, error, _) = await Api.CheckApiAsync("wrong-key");
        Assert.False(ok);
        // The key check is expected to give this Russian text, while the calls below expect the
        // API's own English message.
        Assert.Equal("Неверный Secret Key", error);
    }

    [Fact]
    public async Task WrongKey_GetsTheApiErrorMessage()
    {
        var (profile, error) = await Api.GetProfileAsync("wrong-key");
        Assert.Null(profile);
        Assert.Equal("Invalid secret key", error);

        var (images, imagesError, _) = await Api.GetMyImagesAsync("wrong-key");
        Assert.Null(images);
        Assert.Equal("Invalid secret key", imagesError);
    }

    [Fact]
    public async Task Profile_CountsTheUploadedBytes()
    {
        // The account keeps earlier tests' uploads, so only the increase of 2048 is checked.
        var (before, _) = await Api.GetProfileAsync(Key);
        await Upload(2048);

        var (profile, error) = await Api.GetProfileAsync(Key);
        Assert.Null(error);
        Assert.Equal(StandInFixture.DisplayName, profile!.DisplayName);
        Assert.Equal(before!.TotalSize + 2048, profile.TotalSize);
    }

    [Fact]
    public async Task UploadFile_ReportsProgressUpToTheWholeFileAndStoresIt()
    {
        // Large enough to get more than one progress report, as asserted below. The Cyrillic name
        // covers non-ASCII file names.
        var path = TempImage(300_000, "снимок.png");
        var reports = new List<UploadProgress>();
        var progress = new SyncProgress(reports.Add);

        var (image, error, _) = await Api.UploadFileAsync(path, Key, displayName: "Отпуск", progress: progress);

        Assert.Null(error);
        // Name is the given display name; ServerFileName only keeps the local file's extension.
        Assert.Equal("Отпуск", image!.Name);
        Assert.Equal(300_000, image.Size);
        Assert.EndsWith(".png", image.ServerFileName);
        Assert.Equal(DateTime.Today, image.CreatedAt.Date);
        Assert.Equal(300_000, reports.Last().BytesSent);
        Assert.Equal(100, reports.Last().Percentage);
        Assert.True(reports.Count > 1);
    }

    [Fact]
    public async Task UploadFile_MissingFile()
    {
        var (image, error, _) = await Api.UploadFileAsync(Path.Combine(Path.GetTempPath(), "no-such-file.png"), Key);
        Assert.Null(image);
        Assert.Equal("Файл не найден", error);
    }

    [Fact]
    public async Task UploadByUrl_DownloadsTheImageAndFailsOnABrokenLink()
    {
        var source = await Upload(1500);

        // The copy is fetched through the first image's link, so it has the same 1500 bytes but a
        // new id.
        var (image, error, _) = await Api.UploadByUrlAsync(source.Link!, Key);
        Assert.Null(error);
        Assert.Equal(1500, image!.Size);
        Assert.NotEqual(source.Id, image.Id);

        (image, error, var code) = await Api.UploadByUrlAsync(source.Link + "-missing", Key);
        Assert.Null(image);
        Assert.StartsWith("Could not download the image", error);
        Assert.Equal("400", code);
    }

    [Fact]
    public async Task PreviewFetch_ReturnsTheStoredBytes()
    {
        var image = await Upload(777);

        var (data, error) = await Api.FetchPreviewImageAsync(image.PreviewUrl!);
        Assert.Null(error);
        Assert.Equal(777, data!.Length);
    }

    [Fact]
    public async Task MyImages_PagesNewestFirst()
    {
        var uploaded = new List<ImageInfo>();
        // Sizes 100, 101 and 102. Newest first gives page 1 = [2], [1] and page 2 starting with
        // [0]; older images from other tests come after.
        for (var i = 0; i < 3; i++)
            uploaded.Add(await Upload(100 + i));

        var (page1, error, total) = await Api.GetMyImagesAsync(Key, 1, 2);
        Assert.Null(error);
        Assert.Equal(new[] { uploaded[2].Id, uploaded[1].Id }, page1!.Select(i => i.Id));

        var (page2, _, total2) = await Api.GetMyImagesAsync(Key, 2, 2);
        Assert.Equal(uploaded[0].Id, page2![0].Id);
        Assert.Equal(total, total2);
        // Other tests' images stay, so the total is at least 3, not exactly 3.
        Assert.True(total >= 3);
    }

    [Fact]
    public async Task Album_CreateListEditDelete()
    {
        // Album names must be unique in the account, and albums from earlier tests remain, so each
        // run takes a fresh suffix.
        var name = "Альбом " + Guid.NewGuid().ToString("N")[..6];
        var (albumId, error) = await Api.CreateAlbumAsync(name, "Описание", "secret", "pass1", Key);
        Assert.Null(error);
        // Uploading into the album makes its image count 1.
        var image = await Upload(albumId: albumId);

        var (albums, listError, total) = await Api.GetMyAlbumsAsync(Key, 1, 100);
        Assert.Null(listError);
        var album = Assert.Single(albums!, a => a.Id == albumId);
        Assert.Equal((name, "Описание", "secret", "pass1", 1), (album.Name, album.Description, album.Privacy, album.Password, album.ImageCount));
        Assert.Equal(DateTime.Today, album.CreatedAt!.Value.Date);
        // Holds only while all the account's albums fit in one page of 100.
        Assert.Equal(albums!.Count, total);
        var (all, _) = await Api.GetAllAlbumsAsync(Key);
        Assert.Contains(all!, a => a.Id == albumId && a.Name == name && a.ImageCount == 1);

        var (edited, editError) = await Api.EditAlbumAsync(albumId!, name + " 2", null, "public", null, Key);
        Assert.True(edited, editError);
        (albums, _, _) = await Api.GetMyAlbumsAsync(Key, 1, 100);
        album = albums!.Single(a => a.Id == albumId);
        // Turning the album public is expected to drop its password.
        Assert.Equal((name + " 2", "public", null), (album.Name, album.Privacy, album.Password));

        var (deleted, deleteError) = await Api.DeleteAlbumAsync(albumId!, Key);
        Assert.True(deleted, deleteError);
        (all, _) = await Api.GetAllAlbumsAsync(Key);
        Assert.DoesNotContain(all!, a => a.Id == albumId);
        var (images, _, _) = await Api.GetMyImagesAsync(Key, 1, 100);
        // Deleting an album keeps its images in the account.
        Assert.Contains(images!, i => i.Id == image.Id);
    }

    [Fact]
    public async Task Album_DuplicateNameIsRefusedInRussian()
    {
        var name = "Дубль " + Guid.NewGuid().ToString("N")[..6];
        var (firstId, _) = await Api.CreateAlbumAsync(name, null, "public", null, Key);
        var (otherId, _) = await Api.CreateAlbumAsync(name + " другой", null, "public", null, Key);

        var (albumId, error) = await Api.CreateAlbumAsync(name, null, "hidden", null, Key);
        Assert.Null(albumId);
        Assert.Equal("Альбом с таким названием уже существует.", error);

        // The rename must be refused too, because the name clashes with another album.
        var (edited, editError) = await Api.EditAlbumAsync(otherId!, name, null, "public", null, Key);
        Assert.False(edited);
        Assert.Equal("Альбом с таким названием уже существует.", editError);
        Assert.NotNull(firstId);
    }

    [Fact]
    public async Task AlbumImages_MoveInAndOutAgain()
    {
        var (albumId, _) = await Api.CreateAlbumAsync("Перенос " + Guid.NewGuid().ToString("N")[..6], null, "hidden", null, Key);
        var first = await Upload();
        var second = await Upload();

        var (moved, moveError) = await Api.MoveImagesToAlbumAsync(albumId!, new[] { first.Id!, second.Id! }, Key);
        Assert.True(moved, moveError);
        var (images, error, total) = await Api.GetAlbumImagesAsync(albumId!, Key);
        Assert.Null(error);
        Assert.Equal(2, total);
        // Album images are listed newest first, so second comes before first.
        Assert.Equal(new[] { second.Id, first.Id }, images!.Select(i => i.Id));

        var (removed, removeError) = await Api.RemoveImagesFromAlbumAsync(albumId!, new[] { first.Id! }, Key);
        Assert.True(removed, removeError);
        (images, _, total) = await Api.GetAlbumImagesAsync(albumId!, Key);
        Assert.Equal(1, total);
        Assert.Equal(second.Id, images!.Single().Id);

        (moved, moveError) = await Api.MoveImagesToAlbumAsync(albumId!, new[] { "unknown-id" }, Key);
        Assert.False(moved);
        Assert.Equal("Image not found", moveError);
    }

    [Fact]
    public async Task Favorite_IsSetAndCleared()
    {
        var image = await Upload();

        Assert.True((await Api.SetFavoriteAsync(image.Id!, true, Key)).Success);
        Assert.True(await IsFavorite(image.Id!));
        Assert.True((await Api.SetFavoriteAsync(image.Id!, false, Key)).Success);
        Assert.False(await IsFavorite(image.Id!));

        static async Task<bool> IsFavorite(string id)
        {
            // A page of 1000 keeps the image on page 1 despite earlier uploads.
            var (images, _, _) = await Api.GetMyImagesAsync(Key, 1, 1000);
            return images!.Single(i => i.Id == id).Favorite;
        }
    }

    [Fact]
    public async Task DeleteImage_RemovesItOnce()
    {
        var image = await Upload();

        var (deleted, error) = await Api.DeleteImageAsync(image.Id!, Key);
        Assert.True(deleted, error);
        var (images, _, _) = await Api.GetMyImagesAsync(Key, 1, 1000);
        Assert.DoesNotContain(images!, i => i.Id == image.Id);

        (deleted, error) = await Api.DeleteImageAsync(image.Id!, Key);
        Assert.False(deleted);
        Assert.Equal("Image not found", error);
    }

    [Fact]
    public async Task Counts_FollowUploadsAndAlbums()
    {
        // Counts are compared as differences because the account is shared.
        var (imagesBefore, _) = await Api.GetImagesCountAsync(Key);
        var (albumsBefore, _) = await Api.GetAlbumsCountAsync(Key);

        await Upload();
        await Api.CreateAlbumAsync("Счёт " + Guid.NewGuid().ToString("N")[..6], null, "public", null, Key);

        var (images, error) = await Api.GetImagesCountAsync(Key);
        var (albums, albumsError) = await Api.GetAlbumsCountAsync(Key);
        Assert.Null(error ?? albumsError);
        Assert.Equal(imagesBefore + 1, images);
        Assert.Equal(albumsBefore + 1, albums);
    }

    /// <summary>IProgress that reports on the caller's thread, so that the last report is in before the upload returns.</summary>
    private sealed class SyncProgress(Action<UploadProgress> report) : IProgress<UploadProgress>
    {
        public void Report(UploadProgress value) => report(value);
    }
}
