/*
 * Hosts two views in one window: the album list, created once and reused, and an images view
 * created anew each time an album is opened. An AlbumOpened event swaps in the images view and
 * shows the back bar. The back button restores the list and refreshes it. Window size is read from
 * AppConfig on creation and written back on closing.
 */
using System;
using System.Windows;
using ImageBanUploader.Services;

namespace ImageBanUploader.Views;

/// <summary>
/// Окно «Мои альбомы»: список альбомов и просмотр изображений выбранного альбома.
/// </summary>
public partial class MyAlbumsWindow : Window
{
    private readonly string _secretKey;
    private readonly MyAlbumsView _albumsView;

    /// <summary>
    /// Создаёт окно и инициализирует его компоненты.
    /// </summary>
    /// <param name="secretKey">Секретный ключ аккаунта для запросов к API.</param>
    public MyAlbumsWindow(string secretKey)
    {
        InitializeComponent();
        _secretKey = secretKey;
        Width = AppConfig.Instance.MyAlbumsWindowWidth;
        Height = AppConfig.Instance.MyAlbumsWindowHeight;
        // This single instance lives as long as the window, so going back shows the same list view
        // rather than a new one.
        _albumsView = new MyAlbumsView(secretKey);
        _albumsView.AlbumOpened += AlbumsView_AlbumOpened;
        ShowAlbumsList();
    }

    private void AlbumsView_AlbumOpened(object? sender, AlbumOpenedEventArgs e)
    {
        ShowAlbumImages(e.AlbumId, e.AlbumName);
    }

    private void ShowAlbumsList()
    {
        BackBar.Visibility = Visibility.Collapsed;
        Title = "Мои альбомы";
        ContentHost.Content = _albumsView;
    }

    private void ShowAlbumImages(string albumId, string albumName)
    {
        // Each opening gets its own view instance, built with the chosen album's id and name.
        var imagesView = new MyImagesView(_secretKey, albumId, albumName);
        Title = string.IsNullOrEmpty(albumName) ? "Изображения в альбоме" : $"Изображения в альбоме «{albumName}»";
        BackBar.Visibility = Visibility.Visible;
        ContentHost.Content = imagesView;
    }

    private void BackToAlbumsButton_Click(object sender, RoutedEventArgs e)
    {
        ShowAlbumsList();
        // Refresh runs on the reused instance after it is back in the content host.
        _albumsView.Refresh();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // При закрытии сохраняем размеры окна (для развёрнутого — размеры в обычном состоянии) в AppConfig
        var sizeToSave = WindowState == WindowState.Normal
            ? new Size(ActualWidth, ActualHeight)
            : RestoreBounds.Size;
        // A zero or negative size, such as one from empty restore bounds, is skipped, so the
        // stored size stays as it was.
        if (sizeToSave.Width > 0 && sizeToSave.Height > 0)
        {
            AppConfig.Instance.MyAlbumsWindowWidth = sizeToSave.Width;
            AppConfig.Instance.MyAlbumsWindowHeight = sizeToSave.Height;
            AppConfig.Instance.Save();
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // After closing, an owning MainWindow is asked to activate its window group; with any
        // other owner or no owner, nothing happens.
        if (Owner is MainWindow main)
            main.ActivateWindowGroup();
    }
}
