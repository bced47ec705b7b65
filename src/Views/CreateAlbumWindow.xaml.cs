/*
 * Shows a dialog that either creates a new album or edits an existing one, depending on whether an
 * album view model is passed in. The constructor fills in the fields and picks the privacy entry.
 * The password panel is visible only while the selected privacy tag is "secret". Saving sends the
 * name, description, privacy and password through the shared API client with the given secret key,
 * then sets DialogResult to true. Only when creating does it store the chosen privacy as the
 * default for the next new album.
 */
using System;
using System.Windows;
using ImageBanUploader.Services;

namespace ImageBanUploader.Views;

public partial class CreateAlbumWindow : Window
{
    private readonly string _secretKey;
    private readonly AlbumItemViewModel? _editingAlbum;

    /// <summary>
    /// A null editingAlbum means create mode, and every later branch checks this field to choose
    /// between create and edit.
    /// </summary>
    public CreateAlbumWindow(string secretKey, AlbumItemViewModel? editingAlbum = null)
    {
        InitializeComponent();
        _secretKey = secretKey;
        _editingAlbum = editingAlbum;

        if (_editingAlbum != null)
        {
            HeaderText.Text = "Редактировать альбом";
            Title = "Редактировать альбом";
            CreateButton.Content = "Сохранить";

            NameTextBox.Text = _editingAlbum.Name ?? "";
            DescriptionTextBox.Text = _editingAlbum.Description ?? "";

            // The combo entries are taken to be ordered public, hidden, secret. An existing album
            // with an unknown or null privacy falls back to hidden (index 1).
            PrivacyComboBox.SelectedIndex = _editingAlbum.Privacy switch
            {
                "public" => 0,
                "hidden" => 1,
                "secret" => 2,
                _ => 1
            };

            // A stored password is preloaded, so saving without touching the box sends it again.
            // When there is none, an empty box is sent as null in the edit request.
            if (!string.IsNullOrEmpty(_editingAlbum.Password))
            {
                AlbumPasswordBox.Password = _editingAlbum.Password;
                PasswordLabel.Text = "Пароль альбома:";
            }
            else
            {
                PasswordLabel.Text = "Пароль альбома (оставьте пустым, чтобы не менять):";
            }
        }
        else
        {
            // For new albums the saved default maps the same way, but an unknown value falls back
            // to public (index 0) instead of hidden.
            PrivacyComboBox.SelectedIndex = AppConfig.Instance.DefaultAlbumPrivacy switch
            {
                "hidden" => 1,
                "secret" => 2,
                _ => 0,
            };
        }
    }

    private void NameTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Save is enabled only when the name has non-whitespace text. CreateButton_Click checks
        // the trimmed name again before sending.
        CreateButton.IsEnabled = !string.IsNullOrWhiteSpace(NameTextBox.Text);
    }

    private void PrivacyComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The handler can run while the XAML is still loading, before the panel field is assigned,
        // so a null panel is skipped.
        if (PasswordPanel == null) return;
        var selectedItem = PrivacyComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem;
        var privacyValue = selectedItem?.Tag as string;
        // Visibility depends on the item's Tag string, not on its displayed text.
        var isSecret = privacyValue == "secret";
        PasswordPanel.Visibility = isSecret ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ToggleAlbumPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        // Before switching between the masked box and the plain text box, the value is copied into
        // the box about to appear, so both always hold the same password. The caret is then put at
        // the end of the plain text.
        if (AlbumPasswordTextBox.Visibility == Visibility.Visible)
        {
            AlbumPasswordBox.Password = AlbumPasswordTextBox.Text;
            AlbumPasswordTextBox.Visibility = Visibility.Collapsed;
            AlbumPasswordBox.Visibility = Visibility.Visible;
        }
        else
        {
            AlbumPasswordTextBox.Text = AlbumPasswordBox.Password;
            AlbumPasswordBox.Visibility = Visibility.Collapsed;
            AlbumPasswordTextBox.Visibility = Visibility.Visible;
            AlbumPasswordTextBox.Focus();
            AlbumPasswordTextBox.CaretIndex = AlbumPasswordTextBox.Text.Length;
        }
    }

    /// <summary>
    /// Reads whichever control is visible, because only that one holds the latest edits.
    /// </summary>
    private string CurrentAlbumPassword =>
        AlbumPasswordTextBox.Visibility == Visibility.Visible
            ? AlbumPasswordTextBox.Text
            : AlbumPasswordBox.Password;

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NameTextBox.Text.Trim();
        if (string.IsNullOrEmpty(name)) return;

        var selectedItem = PrivacyComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem;
        // An item without a string Tag is sent as "hidden".
        var privacy = selectedItem?.Tag as string ?? "hidden";
        var description = DescriptionTextBox.Text.Trim();
        var password = CurrentAlbumPassword;

        // The button is disabled before the await so a second click cannot submit twice. The
        // finally block restores the cursor on every path, including the early return on error.
        CreateButton.IsEnabled = false;
        StatusText.Text = _editingAlbum != null ? "Сохранение..." : "Создание альбома...";
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

        try
        {
            string? error;
            if (_editingAlbum != null)
            {
                // The comparison is ordinal and case-sensitive, so "Trip" to "trip" counts as a
                // change. An unchanged name is sent as null.
                var nameChanged = !string.Equals(name, _editingAlbum.Name, StringComparison.Ordinal);
                (_, error) = await ServiceLocator.ApiClient.EditAlbumAsync(
                    _editingAlbum.Id,
                    nameChanged ? name : null,
                    description.Length == 0 ? null : description,
                    privacy,
                    password.Length == 0 ? null : password,
                    _secretKey);
            }
            else
            {
                string? albumId;
                (albumId, error) = await ServiceLocator.ApiClient.CreateAlbumAsync(
                    name,
                    description.Length == 0 ? null : description,
                    privacy,
                    password.Length == 0 ? null : password,
                    _secretKey);
                // A create call that reports no error but returns an empty id is still treated as
                // a failure, so the dialog stays open.
                if (error == null && string.IsNullOrEmpty(albumId))
                {
                    error = "Сервер не вернул ID нового альбома.";
                }
            }

            // On failure the dialog stays open, shows the message and re-enables the button so the
            // user can retry.
            if (error != null)
            {
                StatusText.Text = $"Ошибка: {error}";
                CreateButton.IsEnabled = true;
                return;
            }

            // Запоминаем выбор конфиденциальности (только при создании)
            if (_editingAlbum == null)
            {
                AppConfig.Instance.DefaultAlbumPrivacy = privacy;
                AppConfig.Instance.Save();
            }

            DialogResult = true;
            Close();
        }
        finally
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
