/*
 * Shows the links and codes of many upload items at once, with each kind joined into one
 * multi-line block and copy buttons for each block. The constructor snapshots the items and
 * computes every joined string once into a view model whose properties are init-only. That model
 * becomes the DataContext, so later changes to the items are not shown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ImageBanUploader.Views
{
    public partial class AllCodesWindow : Window
    {
        public AllCodesWindow(IEnumerable<IUploadCodesItem> items)
        {
            InitializeComponent();
            // ToList enumerates the incoming sequence only once, even though two lists are built
            // from it.
            var list = items.ToList();
            // Inline codes and direct links come only from items whose ImageOnlyCodesVisibility is
            // Visible, while preview codes and show and short links come from every item.
            var imageList = list.Where(i => i.ImageOnlyCodesVisibility == Visibility.Visible).ToList();
            DataContext = new AllCodesViewModel
            {
                ShowLinks = Join(list.Select(i => i.ShowLink)),
                BbCodePreviews = Join(list.Select(i => i.BbCodePreview)),
                BbCodeInlines = Join(imageList.Select(i => i.BbCodeInline)),
                HtmlPreviews = Join(list.Select(i => i.HtmlPreview)),
                HtmlInlines = Join(imageList.Select(i => i.HtmlInline)),
                MdPreviews = Join(list.Select(i => i.MdPreview)),
                MdInlines = Join(imageList.Select(i => i.MdInline)),
                ShortLinks = Join(list.Select(i => i.ShortLink)),
                DirectLinks = Join(imageList.Select(i => i.DirectLink)),
                ImageOnlyCodesVisibility = imageList.Count > 0
                    ? Visibility.Visible : Visibility.Collapsed,
            };
        }

        /// <summary>
        /// Null and empty values are dropped before joining with the platform newline, so [a, null,
        /// b] gives a and b on two lines, and an empty input gives an empty string.
        /// </summary>
        private static string Join(IEnumerable<string> values) =>
            string.Join(System.Environment.NewLine, values.Where(v => !string.IsNullOrEmpty(v)));

        /// <summary>
        /// The text to copy travels in the button's Tag; a Tag that is not a non-empty string makes
        /// the click do nothing.
        /// </summary>
        private void CopyTextButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button { Tag: string s } && !string.IsNullOrEmpty(s))
            {
                Clipboard.SetText(s);
                StatusText.Text = "Скопировано в буфер обмена";
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// The init-only properties make this model fixed once the constructor finishes, and it
        /// raises no change notifications.
        /// </summary>
        private sealed class AllCodesViewModel
        {
            public string ShowLinks { get; init; }
            public string BbCodePreviews { get; init; }
            public string BbCodeInlines { get; init; }
            public string HtmlPreviews { get; init; }
            public string HtmlInlines { get; init; }
            public string MdPreviews { get; init; }
            public string MdInlines { get; init; }
            public string ShortLinks { get; init; }
            public string DirectLinks { get; init; }
            public Visibility ImageOnlyCodesVisibility { get; init; }
        }
    }
}
