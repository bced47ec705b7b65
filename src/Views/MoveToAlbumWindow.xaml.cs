/*
 * Fetches the user's albums once the window has loaded and offers them in a combo box, with the
 * no-album sentinel placed first. Confirming stores the chosen entry in SelectedAlbum and closes
 * with DialogResult true. Cancel closes with false and leaves SelectedAlbum null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ImageBanUploader.Models;
using ImageBanUploader.Services;

namespace ImageBanUploader.Views;

/// <summary>
/// Диалог выбора альбома, в который нужно переместить изображение.
/// В список обязательно входит элемент «Вне альбома» (Id = null),
/// чтобы можно было вытащить изображение из текущего альбома одним действием.
/// </summary>
public partial class MoveToAlbumWindow : Window
{
    private readonly string _secretKey;
    /// <summary>
    /// A single static instance is always inserted at index 0, so callers can recognise it by its
    /// null Id.
    /// </summary>
    private static readonly AlbumInfo NoAlbumOption = new AlbumInfo { Id = null, Name = "Вне альбома" };

    /// <summary>Альбом, выбранный пользователем; у пункта «Вне альбома» Id равен null.</summary>
    public AlbumInfo? SelectedAlbum { get; private set; }

    public MoveToAlbumWindow(string secretKey)
    {
        InitializeComponent();
        _secretKey = secretKey;
        // Loading waits for Loaded so the window is already on screen while the request runs.
        Loaded += async (_, _) => await LoadAlbumsAsync();
    }

    private async Task LoadAlbumsAsync()
    {
        StatusText.Text = "Загрузка списка альбомов...";
        StatusText.Visibility = Visibility.Visible;
        // The picker and Move button stay hidden while loading. After an error they remain hidden,
        // so only Cancel is usable. The no-albums panel is never shown again here.
        AlbumPickerPanel.Visibility = Visibility.Collapsed;
        NoAlbumsPanel.Visibility = Visibility.Collapsed;
        MoveButton.Visibility = Visibility.Collapsed;
        MoveButton.IsEnabled = false;

        var (albums, error) = await ServiceLocator.ApiClient.GetAllAlbumsAsync(_secretKey);
        if (error != null)
        {
            StatusText.Text = $"Ошибка загрузки альбомов: {error}";
            return;
        }

        // A null album list is treated as empty. The list always holds at least the sentinel, so
        // index 0 is always valid.
        var options = new List<AlbumInfo> { NoAlbumOption };
        if (albums != null)
        {
            options.AddRange(albums);
        }

        StatusText.Visibility = Visibility.Collapsed;
        AlbumPickerPanel.Visibility = Visibility.Visible;
        AlbumComboBox.ItemsSource = options;
        AlbumComboBox.SelectedIndex = 0;
        MoveButton.Visibility = Visibility.Visible;
        MoveButton.IsEnabled = true;
    }

    private void MoveButton_Click(object sender, RoutedEventArgs e)
    {
        // The selected item is checked to be an AlbumInfo before it is used.
        if (AlbumComboBox.SelectedItem is not AlbumInfo selected)
        {
            MessageBox.Show(this, "Не удалось определить выбранный пункт. Попробуйте выбрать его в списке ещё раз.",
                "ImageBan Uploader", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SelectedAlbum = selected;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
