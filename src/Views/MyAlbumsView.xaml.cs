/*
 * Shows the account's albums one page at a time from ApiClient, keeping the current page number
 * and its view models as shared state. Edit, open and delete act on the first checked album;
 * create and edit run a modal dialog and reload only when it reports success. Opening an album
 * only raises AlbumOpened, leaving navigation to the host.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using ImageBanUploader.Services;

namespace ImageBanUploader.Views;

/// <summary>
/// Альбомы аккаунта по страницам: создание, изменение, удаление и открытие альбома (событие AlbumOpened).
/// </summary>
public partial class MyAlbumsView : UserControl
{
    private readonly string _secretKey;
    /// <summary>
    /// Current 1-based page; reloads after edits and deletions use it.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// View models of the visible page; SelectedAlbum looks for a checked item here.
    /// </summary>
    private List<AlbumItemViewModel> _items = new();

    /// <summary>Пользователь открыл альбом, чтобы посмотреть его изображения.</summary>
    public event EventHandler<AlbumOpenedEventArgs>? AlbumOpened;

    public MyAlbumsView(string secretKey)
    {
        InitializeComponent();
        _secretKey = secretKey;
        // The first page is requested without awaiting, so the list fills in after the control
        // appears.
        _ = LoadPageAsync(1);
    }

    /// <summary>Перезагружает текущую страницу.</summary>
    public void Refresh() => _ = LoadPageAsync(_page);

    private async Task LoadPageAsync(int page)
    {
        var perPage = AppConfig.Instance.MyAlbumsPerPage;
        var (albums, error, total) = await ServiceLocator.ApiClient.GetMyAlbumsAsync(_secretKey, page, perPage);
        // On error the previous page stays in place and only the status text changes.
        if (error != null)
        {
            ShowStatus("Ошибка загрузки альбомов: " + error);
            return;
        }

        // Ceiling division with a floor of one page: 45 albums at 20 per page give 3 pages, and 0
        // albums give 1.
        var totalPages = Math.Max(1, (total + perPage - 1) / perPage);
        // A page past the end, such as after deleting the last album on it, reloads the last
        // existing page instead.
        if (page > totalPages)
        {
            await LoadPageAsync(totalPages);
            return;
        }

        _page = page;
        // Albums are taken as non-null whenever no error came back.
        _items = albums!.Select(a => new AlbumItemViewModel(a)).ToList();
        AlbumsList.ItemsSource = _items;
        Pager.Show(_page, totalPages);
        ShowStatus(_items.Count == 0 ? "Альбомов пока нет." : null);

        // The header count is fetched after the page is shown; if it fails, the header keeps its
        // previous text.
        var (count, _) = await ServiceLocator.ApiClient.GetAlbumsCountAsync(_secretKey);
        if (count != null)
            HeaderText.Text = $"Мои альбомы: {count}";
    }

    private void ShowStatus(string? text)
    {
        StatusText.Text = text ?? "";
        StatusText.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Pager_PageRequested(object sender, int page) => _ = LoadPageAsync(page);

    private AlbumItemViewModel? SelectedAlbum()
    {
        // This uses the checkbox flag, not the list's selection, while a double click below uses
        // the list's SelectedItem.
        var album = _items.FirstOrDefault(a => a.IsSelected);
        if (album == null)
            MessageBox.Show(Window.GetWindow(this), "Сначала выберите альбом.", "ImageBan Uploader", MessageBoxButton.OK, MessageBoxImage.Information);
        return album;
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedAlbum() is { } album)
            AlbumOpened?.Invoke(this, new AlbumOpenedEventArgs(album.Id, album.Name));
    }

    private void AlbumsList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (AlbumsList.SelectedItem is AlbumItemViewModel album)
            AlbumOpened?.Invoke(this, new AlbumOpenedEventArgs(album.Id, album.Name));
    }

    private void AlbumLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute is needed to open a URL in the default browser on modern .NET;
            // marking the event handled keeps the Hyperlink from navigating itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowStatus("Не удалось открыть ссылку: " + ex.Message);
        }
        e.Handled = true;
    }

    private void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        // The list reloads only when the dialog returns true.
        if (new CreateAlbumWindow(_secretKey) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            Refresh();
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedAlbum() is { } album
            && new CreateAlbumWindow(_secretKey, album) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            Refresh();
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedAlbum() is not { } album)
            return;
        if (MessageBox.Show(Window.GetWindow(this), $"Удалить альбом «{album.Name}»? Изображения останутся в аккаунте.",
                "Подтверждение удаления", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // The page reloads after a failed deletion as well, so the list matches the server.
        var (success, error) = await ServiceLocator.ApiClient.DeleteAlbumAsync(album.Id, _secretKey);
        if (!success)
            MessageBox.Show(Window.GetWindow(this), error ?? "Неизвестная ошибка", "ImageBan Uploader", MessageBoxButton.OK, MessageBoxImage.Error);
        await LoadPageAsync(_page);
    }
}
