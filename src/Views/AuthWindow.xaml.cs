/*
 * Runs a login dialog around one key. TryLoginAsync checks the key through the shared API client;
 * on success it stores the key in the app config and closes with DialogResult true, while Later
 * closes with false. Both buttons are disabled while a check runs, and since Enter tests
 * LoginButton.IsEnabled, a second check cannot start during the first.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ImageBanUploader.Services;

namespace ImageBanUploader.Views
{
    /// <summary>
    /// Asks the user to paste their Secret Key from imageban.ru/u/profile;
    /// we verify it against the API and store it.
    /// </summary>
    public partial class AuthWindow : Window
    {
        public AuthWindow()
        {
            InitializeComponent();
            // Focus is set once the window has loaded, so the key can be typed straight away.
            Loaded += (_, _) => SecretKeyBox.Focus();
        }

        private void SecretKeyBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The IsEnabled test stops Enter from starting a check while one is running; the
            // returned task is discarded, not awaited.
            if (e.Key == Key.Enter && LoginButton.IsEnabled)
                _ = TryLoginAsync();
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            await TryLoginAsync();
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// UseShellExecute hands the address to the shell to open. Any exception from the launch is
        /// shown in the status text, not rethrown.
        /// </summary>
        private void ProfileLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://imageban.ru/u/profile") { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                StatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                StatusText.Text = "Ошибка открытия браузера: " + ex.Message;
            }
        }

        private async Task TryLoginAsync()
        {
            // Whitespace-only input is rejected before any call to the API.
            var key = SecretKeyBox.Password;
            if (string.IsNullOrWhiteSpace(key))
            {
                StatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                StatusText.Text = "Введите Secret Key";
                return;
            }

            LoginButton.IsEnabled = false;
            LaterButton.IsEnabled = false;
            StatusText.Foreground = System.Windows.Media.Brushes.Gray;
            StatusText.Text = "Проверка ключа...";

            try
            {
                // Only the success flag and the message are used from the returned tuple.
                var (ok, _, msg, _) = await ServiceLocator.ApiClient.CheckApiAsync(key);
                if (ok)
                {
                    // The key is saved before DialogResult is set, so it is already stored when
                    // the dialog reports true.
                    AppConfig.Instance.SecretKey = key;
                    AppConfig.Instance.Save();
                    DialogResult = true;
                    Close();
                    return;
                }

                StatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                // A null message falls back to fixed text.
                StatusText.Text = msg ?? "Не удалось проверить ключ";
            }
            finally
            {
                // Both buttons are re-enabled both after a failed check and when the call throws;
                // on success this also runs after Close.
                LoginButton.IsEnabled = true;
                LaterButton.IsEnabled = true;
            }
        }
    }
}
