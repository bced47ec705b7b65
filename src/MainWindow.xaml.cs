/*
 * Runs the tray-resident main window: closing only hides it, and only the tray's exit item ends
 * the app. Chosen files and pasted URLs join one observable queue that the upload button sends in
 * order to the album picked in the combo box; each row that gets an image back then receives codes
 * copied from an ImageItemViewModel. Showing the window, uploading and opening My images or My
 * albums first call RequireSecretKey, which may show the login dialog. The screenshot hotkey is
 * registered on the window handle once it exists, and WM_HOTKEY messages reaching WndProc open the
 * screenshot editor.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ImageBanUploader.Models;
using ImageBanUploader.Services;
using ImageBanUploader.Views;
using Microsoft.Win32;

namespace ImageBanUploader
{
    /// <summary>
    /// Главное окно: живёт в трее, загружает файлы и ссылки, открывает остальные окна,
    /// держит глобальную горячую клавишу скриншота.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One id serves every registration, unregistration and WM_HOTKEY check; each register path
        /// unregisters this id first, so the window holds at most one hotkey.
        /// </summary>
        private const int HotkeyId = 0x1B01;
        private const int WM_HOTKEY = 0x0312;
        /// <summary>
        /// MOD_NOREPEAT is ORed into every registration so holding the keys down does not send
        /// repeated WM_HOTKEY messages.
        /// </summary>
        private const uint MOD_NOREPEAT = 0x4000;

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Holds both SelectedFileItem and UrlUploadItem rows; rows stay after a successful upload
        /// and are skipped by later upload runs.
        /// </summary>
        private readonly ObservableCollection<IUploadCodesItem> _uploadItems = new();
        private readonly System.Windows.Forms.NotifyIcon _notifyIcon;
        /// <summary>
        /// Stays zero until OnSourceInitialized; every RegisterHotKey and UnregisterHotKey call
        /// passes this handle.
        /// </summary>
        private IntPtr _hwnd;
        /// <summary>
        /// Set only by ExitApplication, so that OnClosing lets the window really close instead of
        /// hiding it.
        /// </summary>
        private bool _exiting;
        /// <summary>
        /// The key for which MyImagesTab content was last built; a different saved key makes the
        /// tab build a fresh view.
        /// </summary>
        private string? _myImagesKey;

        public MainWindow()
        {
            InitializeComponent();
            UploadList.ItemsSource = _uploadItems;
            // Starting with just the "no album" entry gives the combo a selection before
            // LoadAlbumsAsync replaces the list.
            AlbumComboBox.ItemsSource = new[] { NoAlbum };
            AlbumComboBox.SelectedIndex = 0;
            _notifyIcon = CreateNotifyIcon();
        }

        /// <summary>
        /// Its Id stays null, so SelectedAlbumId returns null, meaning uploads go to no album.
        /// </summary>
        private static readonly AlbumInfo NoAlbum = new() { Name = "Вне альбома" };

        private string? SelectedAlbumId => (AlbumComboBox.SelectedItem as AlbumInfo)?.Id;

        private System.Windows.Forms.NotifyIcon CreateNotifyIcon()
        {
            // The packaged PNG becomes a bitmap and then an icon handle; the menu items reuse
            // RequestShow, TakeScreenshot, OpenMyImages and OpenMyAlbums.
            var iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/AppIcon.png")).Stream;
            using var iconBitmap = new System.Drawing.Bitmap(iconStream);
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.Items.Add("Открыть", null, (_, _) => RequestShow(null));
            menu.Items.Add("Скриншот", null, (_, _) => TakeScreenshot());
            menu.Items.Add("Мои изображения", null, (_, _) => OpenMyImages());
            menu.Items.Add("Мои альбомы", null, (_, _) => OpenMyAlbums());
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            menu.Items.Add("Выход", null, (_, _) => ExitApplication());

            var notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = System.Drawing.Icon.FromHandle(iconBitmap.GetHicon()),
                Text = "ImageBan Uploader",
                ContextMenuStrip = menu,
                Visible = true
            };
            // Only a left click opens the window; the context menu is left to ContextMenuStrip.
            notifyIcon.MouseClick += (_, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                    RequestShow(null);
            };
            return notifyIcon;
        }

        /// <summary>Показывает окно (при необходимости — на вкладке tab); без сохранённого ключа сначала просит войти.</summary>
        public void RequestShow(TabItem? tab)
        {
            // This may block on the modal login dialog, but the window is shown whether or not a
            // key results.
            RequireSecretKey();
            Show();
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
            if (tab != null)
                MainTabs.SelectedItem = tab;
            // The album list is fetched again on every show without awaiting, so the combo fills
            // in after the window appears.
            _ = LoadAlbumsAsync();
        }

        /// <summary>Возвращает главное окно на передний план, когда закрывается одно из его дочерних окон.</summary>
        public void ActivateWindowGroup()
        {
            // A window hidden in the tray is not brought back when a child window closes.
            if (!IsVisible)
                return;
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>Сохранённый ключ; без него — окно входа. Null, если пользователь не вошёл.</summary>
        private string? RequireSecretKey()
        {
            // ShowDialog blocks until the login window closes; the key is then read again from
            // AppConfig, and an empty string counts as not logged in.
            if (string.IsNullOrEmpty(AppConfig.Instance.SecretKey))
                new AuthWindow { Owner = this }.ShowDialog();
            var key = AppConfig.Instance.SecretKey;
            return string.IsNullOrEmpty(key) ? null : key;
        }

        private async Task LoadAlbumsAsync()
        {
            var key = AppConfig.Instance.SecretKey;
            if (string.IsNullOrEmpty(key))
                return;
            // The error part is dropped; when no album list comes back the combo keeps its current
            // items.
            var (albums, _) = await ServiceLocator.ApiClient.GetAllAlbumsAsync(key);
            if (albums == null)
                return;
            // The selected Id is captured before ItemsSource is replaced, then matched against the
            // new list; if the album is gone, selection falls back to NoAlbum.
            var selectedId = SelectedAlbumId;
            var options = new List<AlbumInfo> { NoAlbum };
            options.AddRange(albums);
            AlbumComboBox.ItemsSource = options;
            AlbumComboBox.SelectedItem = options.FirstOrDefault(a => a.Id == selectedId) ?? NoAlbum;
        }

        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event that also bubbles up from selectors inside the
            // tabs, so only changes raised by MainTabs itself and landing on MyImagesTab go on.
            if (e.Source != MainTabs || MainTabs.SelectedItem != MyImagesTab)
                return;
            var key = AppConfig.Instance.SecretKey;
            // The view is built on the first visit and rebuilt only after the key changes, so
            // switching tabs keeps its page.
            if (string.IsNullOrEmpty(key) || key == _myImagesKey)
                return;
            _myImagesKey = key;
            MyImagesTab.Content = new MyImagesView(key);
        }

        private void SelectFilesButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "Изображения|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp|Все файлы|*.*"
            };
            if (dialog.ShowDialog(this) != true)
                return;

            foreach (var path in dialog.FileNames)
            {
                // The size is read once when the file is chosen; the thumbnail comes from the
                // screenshot editor's local helper.
                _uploadItems.Add(new SelectedFileItem(path, FormatSize(new FileInfo(path).Length))
                {
                    Thumbnail = ScreenshotEditorWindow.CreateLocalThumbnail(path)!
                });
            }
        }

        /// <summary>
        /// Example: 500 gives "500 Б", 1536 gives 1.5 КБ, and 3145728 gives 3.0 МБ; the decimal
        /// separator follows the current culture.
        /// </summary>
        private static string FormatSize(long bytes) => bytes switch
        {
            < 1024 => $"{bytes} Б",
            < 1024 * 1024 => $"{bytes / 1024.0:F1} КБ",
            _ => $"{bytes / (1024.0 * 1024):F1} МБ"
        };

        private async void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a key nothing happens, and URLs typed into the box stay there.
            var key = RequireSecretKey();
            if (key == null)
                return;

            // Each non-blank line becomes one URL row; TrimEntries also strips the '\r' left by
            // Windows line endings.
            foreach (var url in UrlsTextBox.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                _uploadItems.Add(new UrlUploadItem(url));
            UrlsTextBox.Clear();

            // The album is read once, so changing the combo during a run does not affect items
            // already queued.
            var albumId = SelectedAlbumId;
            // Disabling the button keeps a second run from starting over the same rows; the
            // finally block turns it back on even if a call throws.
            UploadButton.IsEnabled = false;
            try
            {
                // The queue is copied first because files can be added to the collection while the
                // loop awaits.
                foreach (var item in _uploadItems.ToList())
                {
                    (ImageInfo? Image, string? Error, string? _) result;
                    // Rows in Success are skipped, so pressing Upload again retries only pending
                    // and failed rows.
                    if (item is SelectedFileItem { Status: not UploadItemStatus.Success } file)
                    {
                        file.Progress = 0;
                        file.Status = UploadItemStatus.Uploading;
                        // Progress<T> posts its callbacks to the UI thread it was created on, so
                        // setting file.Progress from them is allowed.
                        result = await ServiceLocator.ApiClient.UploadFileAsync(file.FilePath, key, albumId: albumId,
                            progress: new Progress<UploadProgress>(p => file.Progress = p.Percentage));
                        file.ErrorMessage = result.Error ?? "";
                        file.Status = result.Error == null ? UploadItemStatus.Success : UploadItemStatus.Error;
                    }
                    else if (item is UrlUploadItem { Status: not UploadItemStatus.Success } link)
                    {
                        link.Status = UploadItemStatus.Uploading;
                        result = await ServiceLocator.ApiClient.UploadByUrlAsync(link.Url, key, albumId: albumId);
                        link.ErrorMessage = result.Error ?? "";
                        link.Status = result.Error == null ? UploadItemStatus.Success : UploadItemStatus.Error;
                        // A URL row gets a thumbnail only after upload, from the preview address
                        // the server returns; if the fetch or decode fails, the row keeps none.
                        if (result.Image?.PreviewUrl is { } previewUrl
                            && (await ServiceLocator.ApiClient.FetchPreviewImageAsync(previewUrl)).ImageData is { } data)
                            link.Thumbnail = MyImagesView.CreateBitmap(data)!;
                    }
                    else
                    {
                        // Rows that are already uploaded, or of another type, skip ApplyCodes.
                        continue;
                    }

                    // Codes are applied whenever an image came back, independently of how Status
                    // was set from Error.
                    if (result.Image != null)
                        ApplyCodes(item, result.Image);
                }
            }
            finally
            {
                UploadButton.IsEnabled = true;
            }
        }

        /// <summary>Коды строит ImageItemViewModel (как для «Моих изображений»); здесь они переносятся в строку списка загрузки.</summary>
        private static void ApplyCodes(IUploadCodesItem row, ImageInfo image)
        {
            // Reflection copies each string property of the interface, by name, from the view
            // model onto the row; the row's concrete type needs a public settable property for
            // every such name. ImageOnlyCodesVisibility is not a string and is not copied.
            IUploadCodesItem codes = new ImageItemViewModel(image);
            foreach (var property in typeof(IUploadCodesItem).GetProperties().Where(p => p.PropertyType == typeof(string)))
                row.GetType().GetProperty(property.Name)!.SetValue(row, property.GetValue(codes));
        }

        private void RowCodesButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { DataContext: IUploadCodesItem item })
                return;
            // Every row that is not a SelectedFileItem is cast to UrlUploadItem, so the queue must
            // hold only these two types.
            var header = item is SelectedFileItem file ? file.FileName : ((UrlUploadItem)item).Url;
            new CodesWindow(item, header) { Owner = this }.Show();
        }

        private void AllCodesButton_Click(object sender, RoutedEventArgs e)
        {
            // Only rows that have a ShowLink, meaning codes were applied, are included.
            var uploaded = _uploadItems.Where(i => !string.IsNullOrEmpty(i.ShowLink)).ToList();
            if (uploaded.Count == 0)
            {
                MessageBox.Show(this, "Пока нет загруженных изображений.", "ImageBan Uploader", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            new AllCodesWindow(uploaded) { Owner = this }.Show();
        }

        private void ScreenshotButton_Click(object sender, RoutedEventArgs e) => TakeScreenshot();

        private void MyAlbumsButton_Click(object sender, RoutedEventArgs e) => OpenMyAlbums();

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            new SettingsWindow { Owner = this }.ShowDialog();
        }

        private void TakeScreenshot()
        {
            var screenshot = ScreenCaptureService.CaptureVirtualScreen();
            // The screen is captured before the editor opens; a missing key and the no-album
            // choice both reach the editor as empty strings.
            new ScreenshotEditorWindow(screenshot, AppConfig.Instance.SecretKey ?? "", SelectedAlbumId ?? "", this).Show();
        }

        private void OpenMyImages()
        {
            var key = RequireSecretKey();
            if (key != null)
                new MyImagesWindow(key) { Owner = this }.Show();
        }

        private void OpenMyAlbums()
        {
            var key = RequireSecretKey();
            if (key != null)
                new MyAlbumsWindow(key) { Owner = this }.Show();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The handle exists only from this point, so the message hook and the first hotkey
            // registration happen here.
            _hwnd = new WindowInteropHelper(this).Handle;
            HwndSource.FromHwnd(_hwnd)?.AddHook(WndProc);
            if (AppConfig.Instance.HotkeyEnabled)
                SetHotkeyEnabled(true, out _);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only WM_HOTKEY with this window's id is handled; other messages pass through with
            // zero returned.
            if (msg == WM_HOTKEY && wParam.ToInt32() == HotkeyId)
            {
                TakeScreenshot();
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// WPF ModifierKeys values match the Win32 modifier flags bit for bit, so a cast is enough;
        /// Ctrl+Shift gives 2|4|0x4000 = 0x4006.
        /// </summary>
        private bool RegisterHotkey(Key key, ModifierKeys modifiers) =>
            RegisterHotKey(_hwnd, HotkeyId, (uint)modifiers | MOD_NOREPEAT, (uint)KeyInterop.VirtualKeyFromKey(key));

        /// <summary>Включает или выключает горячую клавишу из настроек (по умолчанию Print Screen).</summary>
        public bool SetHotkeyEnabled(bool enabled, out string message)
        {
            message = string.Empty;
            // Unregistering first lets this method be called repeatedly; the result is ignored
            // when nothing was registered.
            UnregisterHotKey(_hwnd, HotkeyId);
            if (!enabled)
                return true;

            // A saved key or modifier string that does not parse falls back to Print Screen with
            // no modifiers.
            var key = Enum.TryParse(AppConfig.Instance.HotkeyKey, out Key savedKey) ? savedKey : Key.PrintScreen;
            var modifiers = Enum.TryParse(AppConfig.Instance.HotkeyModifiers, out ModifierKeys savedModifiers) ? savedModifiers : ModifierKeys.None;
            if (RegisterHotkey(key, modifiers))
                return true;
            message = "Не удалось включить горячую клавишу: сочетание занято другой программой. Выберите другое.";
            return false;
        }

        /// <summary>Переходит на новое сочетание; если оно занято, остаётся прежнее.</summary>
        public bool TryApplyHotkey(Key key, ModifierKeys modifiers, out string message)
        {
            // Nothing is written to AppConfig here, so on failure the saved settings still
            // describe the old combination and are used to register it again.
            message = string.Empty;
            UnregisterHotKey(_hwnd, HotkeyId);
            if (RegisterHotkey(key, modifiers))
                return true;
            SetHotkeyEnabled(AppConfig.Instance.HotkeyEnabled, out _);
            message = "Это сочетание клавиш занято другой программой. Оставлено прежнее.";
            return false;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Закрытие окна сворачивает программу в трей; выход — через меню значка.
            if (!_exiting)
            {
                // Cancelling and hiding keeps the app running in the tray.
                e.Cancel = true;
                Hide();
            }
            base.OnClosing(e);
        }

        private void ExitApplication()
        {
            _exiting = true;
            // The icon is hidden before disposal so it leaves the tray at once.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            UnregisterHotKey(_hwnd, HotkeyId);
            // Shutdown closes the window, and OnClosing now lets it through because _exiting is
            // set.
            Application.Current.Shutdown();
        }
    }
}
