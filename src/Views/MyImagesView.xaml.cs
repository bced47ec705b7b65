/*
 * Shows the images of the whole account, or of one album when an album id is given, one page at a
 * time, with each item's thumbnail fetched separately once the page is in place. Actions on single
 * rows take their item from the button's DataContext, while bulk actions collect the checked rows
 * of the current page. Moves and deletions call the API and then reload the current page, which
 * drops to the last existing page when it has emptied.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ImageBanUploader.Services;

namespace ImageBanUploader.Views;

/// <summary>
/// Изображения аккаунта (или одного альбома) по страницам: миниатюры, коды, избранное,
/// копирование ссылки, перенос в альбом и удаление выбранных.
/// </summary>
public partial class MyImagesView : UserControl
{
    private readonly string _secretKey;
    /// <summary>
    /// Null means all images; otherwise only this album is listed, and moving to the no-album
    /// choice removes images from it.
    /// </summary>
    private readonly string? _filterAlbumId;
    private int _page = 1;
    private List<ImageItemViewModel> _items = new();

    public MyImagesView(string secretKey, string? filterAlbumId = null, string? filterAlbumName = null)
    {
        InitializeComponent();
        _secretKey = secretKey;
        _filterAlbumId = filterAlbumId;
        HeaderText.Text = filterAlbumId == null ? "Мои изображения"
            : string.IsNullOrEmpty(filterAlbumName) ? "Изображения в альбоме" : $"Альбом «{filterAlbumName}»";
        _ = LoadPageAsync(1);
    }

    private async Task LoadPageAsync(int page)
    {
        var perPage = AppConfig.Instance.MyImagesPerPage;
        // The filter decides which endpoint supplies the page; both return the same tuple of
        // images, error and total.
        var (images, error, total) = _filterAlbumId == null
            ? await ServiceLocator.ApiClient.GetMyImagesAsync(_secretKey, page, perPage)
            : await ServiceLocator.ApiClient.GetAlbumImagesAsync(_filterAlbumId, _secretKey, page, perPage);
        if (error != null)
        {
            ShowStatus("Ошибка загрузки изображений: " + error);
            return;
        }

        // Ceiling division with a floor of one page: 41 images at 20 per page give 3 pages, and 0
        // images give 1.
        var totalPages = Math.Max(1, (total + perPage - 1) / perPage);
        if (page > totalPages)
        {
            // После удаления последняя страница могла опустеть.
            await LoadPageAsync(totalPages);
            return;
        }

        _page = page;
        _items = images!.Select(i => new ImageItemViewModel(i)).ToList();
        ImagesList.ItemsSource = _items;
        Pager.Show(_page, totalPages);
        ShowStatus(_items.Count == 0 ? "Изображений пока нет." : null);
        // Thumbnail requests run without awaiting, all at once, so each image appears as its own
        // request finishes.
        foreach (var item in _items)
            _ = LoadThumbnailAsync(item);

        // Only the unfiltered view puts the count in its header; an album view keeps its album
        // title.
        if (_filterAlbumId == null)
        {
            var (count, _) = await ServiceLocator.ApiClient.GetImagesCountAsync(_secretKey);
            if (count != null)
                HeaderText.Text = $"Мои изображения: {count}";
        }
    }

    private void ShowStatus(string? text)
    {
        StatusText.Text = text ?? "";
        StatusText.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private static async Task LoadThumbnailAsync(ImageItemViewModel item)
    {
        // Items without a preview address skip the request but still leave the loading state
        // below.
        if (!string.IsNullOrEmpty(item.PreviewUrl))
        {
            var (data, _) = await ServiceLocator.ApiClient.FetchPreviewImageAsync(item.PreviewUrl);
            if (data != null)
                item.ThumbnailImage = CreateBitmap(data);
        }
        // Cleared in every case, so the loading indicator stops even when the fetch or decode
        // fails.
        item.IsLoadingThumbnail = false;
    }

    /// <summary>Картинка из загруженных байтов; null, если это не изображение.</summary>
    internal static BitmapImage? CreateBitmap(byte[] data)
    {
        // OnLoad makes EndInit decode the whole image, so the stream can be disposed right after;
        // the width of 240 scales decoding down with the aspect ratio kept, and Freeze lets the
        // bitmap be used from any thread. MainWindow reuses this for URL upload thumbnails.
        try
        {
            var bitmap = new BitmapImage();
            using (var ms = new MemoryStream(data))
            {
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = 240;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
            }
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    private void Pager_PageRequested(object sender, int page) => _ = LoadPageAsync(page);

    private void CodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ImageItemViewModel item })
            new CodesWindow(item, item.Name) { Owner = Window.GetWindow(this) }.Show();
    }

    private async void FavoriteButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ImageItemViewModel item })
            return;
        // The request asks for the opposite of the current flag, and the local flag flips only
        // when the server reports success.
        var (success, error) = await ServiceLocator.ApiClient.SetFavoriteAsync(item.Id, !item.Favorite, _secretKey);
        if (success)
            item.Favorite = !item.Favorite;
        else
            ShowError(error);
    }

    private void CopyLinkButton_Click(object sender, RoutedEventArgs e)
    {
        // Rows with an empty or missing link do nothing.
        if (sender is not FrameworkElement { DataContext: ImageItemViewModel { Link: { Length: > 0 } link } })
            return;
        Clipboard.SetText(link);
        ToastWindow.Show(Window.GetWindow(this), "Ссылка скопирована в буфер обмена");
    }

    private List<ImageItemViewModel>? SelectedItems()
    {
        // Only checked rows of the current page count; with none, the user is told and null is
        // returned.
        var selected = _items.Where(i => i.IsSelected).ToList();
        if (selected.Count > 0)
            return selected;
        MessageBox.Show(Window.GetWindow(this), "Сначала отметьте изображения.", "ImageBan Uploader", MessageBoxButton.OK, MessageBoxImage.Information);
        return null;
    }

    private void AllCodesButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedItems() is { } selected)
            new AllCodesWindow(selected) { Owner = Window.GetWindow(this) }.Show();
    }

    private async void MoveToAlbumButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedItems() is not { } selected)
            return;
        var dialog = new MoveToAlbumWindow(_secretKey) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.SelectedAlbum is not { } album)
            return;

        var ids = selected.Select(i => i.Id).ToList();
        (bool Success, string? Error) result;
        // A real album moves the images; the no-album choice removes them from the album being
        // viewed, and in the unfiltered view it does nothing.
        if (album.Id != null)
            result = await ServiceLocator.ApiClient.MoveImagesToAlbumAsync(album.Id, ids, _secretKey);
        else if (_filterAlbumId != null)
            result = await ServiceLocator.ApiClient.RemoveImagesFromAlbumAsync(_filterAlbumId, ids, _secretKey);
        else
            return;

        if (!result.Success)
            ShowError(result.Error);
        await LoadPageAsync(_page);
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedItems() is not { } selected)
            return;
        if (MessageBox.Show(Window.GetWindow(this), $"Удалить выбранные изображения ({selected.Count})?", "Подтверждение удаления",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Images are deleted one request at a time; failures do not stop the loop, only the first
        // error is shown, and the page reloads either way.
        string? firstError = null;
        foreach (var item in selected)
        {
            var (_, error) = await ServiceLocator.ApiClient.DeleteImageAsync(item.Id, _secretKey);
            firstError ??= error;
        }
        if (firstError != null)
            ShowError(firstError);
        await LoadPageAsync(_page);
    }

    private void ShowError(string? error) =>
        MessageBox.Show(Window.GetWindow(this), error ?? "Неизвестная ошибка", "ImageBan Uploader", MessageBoxButton.OK, MessageBoxImage.Error);
}
