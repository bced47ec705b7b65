/*
 * Runs the settings dialog: it shows the account profile, handles logout, captures and stores a
 * global hotkey, and edits the run-at-startup and page-size options. Most values are read from
 * AppConfig.Instance and written back with Save() as soon as a control changes. Profile text and
 * the avatar come from ProfileCache first and are then refreshed through ServiceLocator.ApiClient.
 * Hotkey and enable-state changes go through the owning MainWindow, and they are persisted only
 * when it accepts them.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using ImageBanUploader.Models;
using ImageBanUploader.Services;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Controls;

namespace ImageBanUploader.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// True between a click on the hotkey field and the moment a key is accepted, Escape is pressed
    /// or focus is lost; while it is set, key releases on the field are taken as the new hotkey.
    /// </summary>
    private bool _isCapturingHotkey;

    public SettingsWindow()
    {
        InitializeComponent();

        // Fire-and-forget: the method runs synchronously up to its first await, so a cached
        // profile is already on screen before the constructor continues.
        _ = LoadProfileAsync();

        HotkeyEnabledCheckBox.IsChecked = AppConfig.Instance.HotkeyEnabled;
        RefreshHotkeyDisplay();
        UpdateHotkeyFieldEnabledState();

        RunAtStartupCheckBox.IsChecked = StartupService.IsEnabled();

        MyImagesPerPageComboBox.SelectedValue = AppConfig.Instance.MyImagesPerPage.ToString();
        MyAlbumsPerPageComboBox.SelectedValue = AppConfig.Instance.MyAlbumsPerPage.ToString();
    }

    private async Task LoadProfileAsync()
    {
        // Cached data is shown immediately and then overwritten by the fresh fetch below; the
        // IsLoaded checks in the failure paths keep that cached view instead of blanking it.
        if (ProfileCache.IsLoaded)
        {
            ApplyCachedProfile();
        }

        var key = AppConfig.Instance.SecretKey;
        if (string.IsNullOrEmpty(key))
        {
            if (!ProfileCache.IsLoaded) ShowLoggedOutProfile();
            return;
        }

        // Started from the UI thread, so the code after this await resumes there and may touch
        // controls directly.
        var (profile, _) = await ServiceLocator.ApiClient.GetProfileAsync(key);
        if (profile == null)
        {
            if (!ProfileCache.IsLoaded) ShowLoggedOutProfile();
            return;
        }

        // Falls back from DisplayName to Login to a dash; for example a login of "alex" with no
        // display name gives the name "alex" and the initial "A".
        var name = !string.IsNullOrEmpty(profile.DisplayName) ? profile.DisplayName
                 : !string.IsNullOrEmpty(profile.Login) ? profile.Login
                 : "—";
        var initial = name.Length > 0 ? char.ToUpperInvariant(name[0]).ToString() : "?";

        ProfileCache.Login = name;
        ProfileCache.AvatarInitial = initial;
        ProfileCache.IsLoaded = true;

        ProfileLoginText.Text = name;
        ProfileAvatarInitial.Text = initial;
        HideProfileLoginSkeleton();

        // The avatar is loaded without awaiting it, so the name and initial appear before the
        // image arrives.
        _ = LoadAvatarAsync(profile.Avatar);
    }

    private void ApplyCachedProfile()
    {
        ProfileLoginText.Text = ProfileCache.Login ?? "—";
        ProfileAvatarInitial.Text = ProfileCache.AvatarInitial ?? "?";
        HideProfileLoginSkeleton();

        if (ProfileCache.AvatarBitmap != null)
        {
            ProfileAvatarBrush.ImageSource = ProfileCache.AvatarBitmap;
            ProfileAvatarImageEllipse.Visibility = Visibility.Visible;
        }
        HideAvatarSkeleton();
    }

    private void ShowLoggedOutProfile()
    {
        ProfileLoginText.Text = "—";
        ProfileAvatarInitial.Text = "?";
        HideProfileLoginSkeleton();
        HideAvatarSkeleton();
    }

    private void HideProfileLoginSkeleton()
    {
        ProfileLoginSkeleton.Visibility = Visibility.Collapsed;
        ProfileLoginText.Visibility = Visibility.Visible;
    }

    private void HideAvatarSkeleton()
    {
        ProfileAvatarSkeleton.Visibility = Visibility.Collapsed;
        ProfileAvatarContent.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The image is downloaded only when the file name differs from the cached one. An empty name
    /// clears the cache, and a failed fetch or decode just hides the skeleton, which leaves the
    /// initial letter visible.
    /// </summary>
    private async Task LoadAvatarAsync(string? avatarFileName)
    {
        if (string.IsNullOrEmpty(avatarFileName))
        {
            ProfileCache.AvatarFileName = null;
            ProfileCache.AvatarBitmap = null;
            Dispatcher.Invoke(HideAvatarSkeleton);
            return;
        }

        if (ProfileCache.AvatarFileName == avatarFileName && ProfileCache.AvatarBitmap != null)
        {
            Dispatcher.Invoke(() =>
            {
                ProfileAvatarBrush.ImageSource = ProfileCache.AvatarBitmap;
                ProfileAvatarImageEllipse.Visibility = Visibility.Visible;
                HideAvatarSkeleton();
            });
            return;
        }

        var url = "https://imageban.ru/template/avatar/" + avatarFileName;
        var (bytes, _) = await ServiceLocator.ApiClient.FetchPreviewImageAsync(url);
        if (bytes == null) { Dispatcher.Invoke(HideAvatarSkeleton); return; }

        try
        {
            BitmapImage bitmap;
            using (var ms = new MemoryStream(bytes))
            {
                bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed right after.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
            }
            // Freezing makes the bitmap usable from any thread and lets it be shared through
            // ProfileCache with later windows.
            bitmap.Freeze();

            ProfileCache.AvatarFileName = avatarFileName;
            ProfileCache.AvatarBitmap = bitmap;

            Dispatcher.Invoke(() =>
            {
                ProfileAvatarBrush.ImageSource = bitmap;
                ProfileAvatarImageEllipse.Visibility = Visibility.Visible;
                HideAvatarSkeleton();
            });
        }
        catch
        {
            Dispatcher.Invoke(HideAvatarSkeleton);
        }
    }

    /// <summary>
    /// After confirmation, the saved key and cache are cleared and the login dialog is shown
    /// modally. A non-empty key afterwards means the user signed in again. If not, the owner window
    /// is hidden after this dialog closes.
    /// </summary>
    private void LogoutButton_Click(object? sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Вы уверены, что хотите выйти из аккаунта? Понадобится заново ввести Secret Key.",
                "Подтверждение выхода", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        AppConfig.Instance.SecretKey = null;
        AppConfig.Instance.Save();
        ProfileCache.Clear();

        var auth = new AuthWindow();
        auth.ShowDialog();
        var authenticated = !string.IsNullOrEmpty(AppConfig.Instance.SecretKey);

        // Owner is captured before Close so that it can still be hidden afterwards.
        var owner = Owner;
        DialogResult = true;
        Close();

        if (!authenticated)
        {
            owner?.Hide();
        }
    }

    private void HotkeyEnabledCheckBox_Changed(object? sender, RoutedEventArgs e)
    {
        // Guard for change events that fire before the named controls exist.
        if (HotkeyDisplayBorder == null) return;

        var wantsEnabled = HotkeyEnabledCheckBox.IsChecked == true;

        // The setting is persisted only if the owner manages to apply it. On refusal the box
        // reverts to unchecked. Without a MainWindow owner, only the field state is updated.
        if (Owner is MainWindow owner)
        {
            if (owner.SetHotkeyEnabled(wantsEnabled, out var message))
            {
                AppConfig.Instance.HotkeyEnabled = wantsEnabled;
                AppConfig.Instance.Save();
            }
            else
            {
                MessageBox.Show(this, message, "ImageBan Uploader", MessageBoxButton.OK, MessageBoxImage.Warning);
                HotkeyEnabledCheckBox.IsChecked = false;
                return;
            }
        }

        UpdateHotkeyFieldEnabledState();
    }

    private void HotkeyDisplayBorder_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        if (HotkeyEnabledCheckBox.IsChecked != true) return;

        _isCapturingHotkey = true;
        HotkeyDisplayText.Text = "...";
        HotkeyHintText.Text = "Нажмите нужное сочетание клавиш (Esc — отмена).";
        // Focus is needed so the key events below are raised on this field.
        HotkeyDisplayBorder.Focus();
    }

    /// <summary>
    /// Key-up is used so that the non-modifier key is read while its modifiers are still held. For
    /// example, releasing S while holding Ctrl and Shift gives Key.S with Control|Shift. Releases
    /// of the modifier keys themselves are ignored, so capture goes on.
    /// </summary>
    private void HotkeyDisplayBorder_PreviewKeyUp(object? sender, KeyEventArgs e)
    {
        if (!_isCapturingHotkey) return;
        e.Handled = true;

        if (e.Key == Key.Escape)
        {
            _isCapturingHotkey = false;
            RefreshHotkeyDisplay();
            return;
        }

        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var actualKey = e.Key == Key.System ? e.SystemKey : e.Key;
        if (IsModifierKey(actualKey)) return;

        ApplyHotkeyCandidate(actualKey, Keyboard.Modifiers);
    }

    /// <summary>
    /// Leaving the field cancels capture and restores the stored hotkey text.
    /// </summary>
    private void HotkeyDisplayBorder_LostKeyboardFocus(object? sender, KeyboardFocusChangedEventArgs e)
    {
        if (!_isCapturingHotkey) return;
        _isCapturingHotkey = false;
        RefreshHotkeyDisplay();
    }

    private static bool IsModifierKey(Key key) =>
        key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin
            or Key.System;

    private void ApplyHotkeyCandidate(Key key, ModifierKeys modifiers)
    {
        // Capture ends before the owner is asked, so a rejection message cannot leave the field
        // stuck in capture mode.
        _isCapturingHotkey = false;

        if (Owner is MainWindow owner)
        {
            if (owner.TryApplyHotkey(key, modifiers, out var message))
            {
                // Stored as enum names, for example "S" and "Control, Shift", which FormatHotkey
                // parses back.
                AppConfig.Instance.HotkeyKey = key.ToString();
                AppConfig.Instance.HotkeyModifiers = modifiers.ToString();
                AppConfig.Instance.Save();
            }
            else
            {
                MessageBox.Show(this, message, "ImageBan Uploader", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        RefreshHotkeyDisplay();
    }

    private void RefreshHotkeyDisplay()
    {
        HotkeyHintText.Text = "Кликните по полю и нажмите нужное сочетание клавиш.";
        HotkeyDisplayText.Text = FormatHotkey(AppConfig.Instance.HotkeyKey, AppConfig.Instance.HotkeyModifiers);
    }

    private void UpdateHotkeyFieldEnabledState()
    {
        var enabled = HotkeyEnabledCheckBox.IsChecked == true;
        HotkeyDisplayBorder.IsEnabled = enabled;
        HotkeyDisplayBorder.Opacity = enabled ? 1.0 : 0.5;

        // Disabling the field while capture is in progress would otherwise leave "..." on display.
        if (!enabled && _isCapturingHotkey)
        {
            _isCapturingHotkey = false;
            RefreshHotkeyDisplay();
        }
    }

    /// <summary>
    /// An empty key name means PrintScreen. Modifiers are always listed in the order Ctrl, Alt,
    /// Shift, Win, so "S" with "Control, Shift" becomes "Ctrl + Shift + S".
    /// </summary>
    private static string FormatHotkey(string? keyName, string? modifiersName)
    {
        var key = Key.PrintScreen;
        if (!string.IsNullOrWhiteSpace(keyName))
        {
            Enum.TryParse(keyName, out key);
        }

        var modifiers = ModifierKeys.None;
        if (!string.IsNullOrWhiteSpace(modifiersName))
        {
            Enum.TryParse(modifiersName, out modifiers);
        }

        var parts = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");

        parts.Add(FriendlyKeyName(key));
        return string.Join(" + ", parts);
    }

    private static string FriendlyKeyName(Key key) =>
        key switch
        {
            Key.PrintScreen => "Prnt Scrn",
            _ => key.ToString()
        };

    private void RunAtStartupCheckBox_Changed(object? sender, RoutedEventArgs e)
    {
        if (RunAtStartupCheckBox == null) return;

        // On failure the box is reset from the real startup state rather than simply toggled back.
        if (!StartupService.SetEnabled(RunAtStartupCheckBox.IsChecked == true, out var message))
        {
            MessageBox.Show(this, message, "ImageBan Uploader", MessageBoxButton.OK, MessageBoxImage.Warning);

            RunAtStartupCheckBox.IsChecked = StartupService.IsEnabled();
        }
    }

    private void MyImagesPerPageComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // SelectedValue is parsed as text, so non-numeric values are ignored. Setting the value in
        // the constructor also raises this event and saves the same number again.
        if (int.TryParse(MyImagesPerPageComboBox.SelectedValue?.ToString(), out var value))
        {
            AppConfig.Instance.MyImagesPerPage = value;
            AppConfig.Instance.Save();
        }
    }

    private void MyAlbumsPerPageComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (int.TryParse(MyAlbumsPerPageComboBox.SelectedValue?.ToString(), out var value))
        {
            AppConfig.Instance.MyAlbumsPerPage = value;
            AppConfig.Instance.Save();
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
