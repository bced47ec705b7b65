/*
 * Shows the links and codes of one upload item by binding directly to the item passed in as
 * DataContext, with the caption set from headerText. Copy buttons carry their text in Tag, and
 * clicking the show link opens it through the shell.
 */
using System.Windows;
using System.Windows.Input;

namespace ImageBanUploader.Views
{
    public partial class CodesWindow : Window
    {
        /// <summary>
        /// The item is typed as object; the link handler below acts only when the item also
        /// implements IUploadCodesItem.
        /// </summary>
        public CodesWindow(object item, string headerText)
        {
            InitializeComponent();
            DataContext = item;
            HeaderText.Text = headerText;
        }

        /// <summary>
        /// The button's Tag supplies the text, and a non-string or empty Tag leaves the clipboard
        /// and status untouched.
        /// </summary>
        private void CopyTextButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button { Tag: string s } && !string.IsNullOrEmpty(s))
            {
                Clipboard.SetText(s);
                StatusText.Text = "Скопировано в буфер обмена";
            }
        }

        /// <summary>
        /// Nothing happens when ShowLink is null or empty.
        /// </summary>
        private void OpenShowLink_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Open via the code-row item the window was opened with (a
            // SelectedFileItem for direct files, or the UrlUploadItem itself).
            if (DataContext is IUploadCodesItem item && !string.IsNullOrEmpty(item.ShowLink))
            {
                try
                {
                    // UseShellExecute lets the system's default handler open the link, and a
                    // launch failure is reported in the status text.
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(item.ShowLink) { UseShellExecute = true });
                }
                catch (System.Exception ex)
                {
                    StatusText.Text = "Не удалось открыть ссылку: " + ex.Message;
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
