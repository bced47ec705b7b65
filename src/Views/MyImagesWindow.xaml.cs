/*
 * Supplies the data and window behind the "my images" screen. A pagination helper turns a current
 * page and a page count into page numbers with ellipsis gaps. A per-image view model copies an
 * ImageInfo, raises change notifications for UI-bound state, and builds BBCode, HTML and Markdown
 * embed codes from the server fields. The window hosts the shared MyImagesView, takes its size
 * from AppConfig when opened, saves it when closing, and reactivates the owner's window group
 * after closing.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media.Imaging;
using ImageBanUploader.Models;
using ImageBanUploader.Services;

namespace ImageBanUploader.Views
{
    /// <summary>
    /// Элемент для отображения номера страницы в навигации (номер или многоточие).
    /// </summary>
    internal sealed record PageNumberItem(int? Page, bool IsCurrent)
    {
        public string DisplayText => Page?.ToString(CultureInfo.InvariantCulture) ?? "…";
        public bool IsPage => Page.HasValue;
        public bool IsEllipsis => !Page.HasValue;

        /// <summary>Первая и последняя страницы, текущая с соседними, многоточия в промежутках.</summary>
        public static List<PageNumberItem> ForPages(int current, int total)
        {
            var items = new List<PageNumberItem>();
            // Candidates are 1, current±1, current and total, kept in range, without duplicates,
            // in ascending order. For current=5, total=10 the output is 1, …, 4, 5, 6, …, 10. For
            // current=1, total=3 the 0 is dropped, giving 1, 2, 3 with no ellipsis. A total of 0
            // yields an empty list.
            foreach (var page in new[] { 1, current - 1, current, current + 1, total }.Where(p => p >= 1 && p <= total).Distinct().Order())
            {
                // The last item is always a page, because an ellipsis is only ever followed by a
                // page in the same iteration. A jump of more than one therefore marks a gap.
                if (items.Count > 0 && page - items[^1].Page > 1)
                    items.Add(new PageNumberItem(null, false));
                items.Add(new PageNumberItem(page, page == current));
            }
            return items;
        }
    }

    /// <summary>
    /// ViewModel для элемента изображения в сетке
    /// </summary>
    public class ImageItemViewModel : INotifyPropertyChanged, IUploadCodesItem
    {
        /// <summary>
        /// Starts true, so the item shows as loading until something sets it false.
        /// </summary>
        private bool _isLoadingThumbnail = true;
        private BitmapImage? _thumbnailImage;
        private bool _isSelected;
        private bool _favorite;

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string? Link { get; set; }
        public string? ImageUrl { get; set; }
        public string? PreviewUrl { get; set; }
        public DateTime CreatedAt { get; set; }
        public int Size { get; set; }
        public int Views { get; set; }

        public bool Favorite
        {
            get => _favorite;
            // FavoriteIconSource is computed from Favorite, so its change is raised here too so
            // the bound icon refreshes.
            set
            {
                _favorite = value;
                OnPropertyChanged(nameof(Favorite));
                OnPropertyChanged(nameof(FavoriteIconSource));
            }
        }

        public BitmapImage? ThumbnailImage
        {
            get => _thumbnailImage;
            // Thumbnail is a read-only alias, so bindings to it need their own notification.
            set
            {
                _thumbnailImage = value;
                OnPropertyChanged(nameof(ThumbnailImage));
                OnPropertyChanged(nameof(Thumbnail));
            }
        }

        /// <summary>
        /// Псевдоним ThumbnailImage для отображения миниатюры
        /// </summary>
        public BitmapImage? Thumbnail => ThumbnailImage;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public bool IsLoadingThumbnail
        {
            get => _isLoadingThumbnail;
            set
            {
                _isLoadingThumbnail = value;
                OnPropertyChanged(nameof(IsLoadingThumbnail));
            }
        }

        public string CreatedAtFormatted => CreatedAt.ToString("dd.MM.yyyy HH:mm:ss");
        /// <summary>
        /// Integer division truncates, so 1500 bytes shows as 1 and anything under 1024 shows as 0.
        /// </summary>
        public long SizeKb => Size / 1024;
        public string FavoriteIconSource => Favorite ? "/star_filled_icon.png" : "/star_outline_icon.png";

        // BBCode / HTML / MD коды (заполняются из Link + Server в конструкторе; видео — превью png в папке thumbs)
        public string? ShowLink { get; private set; }
        public string? BbCodePreview { get; private set; }
        public string? BbCodeInline { get; private set; }
        public string? HtmlPreview { get; private set; }
        public string? HtmlInline { get; private set; }
        public string? MdPreview { get; private set; }
        public string? MdInline { get; private set; }
        /// <summary>Короткая ссылка (ShortLink из ответа API).</summary>
        public string? ShortLink { get; private set; }

        /// <summary>Прямой URL изображения (Link из ответа API).</summary>
        public string? DirectLink { get; private set; }

        /// <summary>Видео — кроме кодов превью видны только короткая ссылка и ссылка на страницу.</summary>
        public bool IsVideo { get; private set; }
        /// <summary>
        /// IsVideo is set only by ApplyCodes during construction, so this is never re-notified.
        /// </summary>
        public Visibility ImageOnlyCodesVisibility => IsVideo ? Visibility.Collapsed : Visibility.Visible;

        public ImageItemViewModel(ImageInfo image)
        {
            Id = image.Id;
            Name = image.Name ?? "Без имени";
            Link = image.Link;
            ImageUrl = image.ImageUrl;
            PreviewUrl = image.PreviewUrl;
            CreatedAt = image.CreatedAt;
            Size = image.Size;
            Views = image.Views;
            Favorite = image.Favorite;
            // Runs after PreviewUrl is copied, so the video thumbnail override in ApplyCodes takes
            // effect.
            ApplyCodes(image);
        }

        private void ApplyCodes(ImageInfo image)
        {
            ShortLink = image.ShortLink;
            DirectLink = image.Link;
            // If any of these is missing, the embed codes and ShowLink stay null and IsVideo stays
            // false, but ShortLink and DirectLink are already set.
            if (string.IsNullOrEmpty(image.Link) || string.IsNullOrEmpty(image.Server) || string.IsNullOrEmpty(image.ServerFileName))
                return;
            // For "abc.webm": lastDot=3, the name is "abc" and the extension is "webm". For "abc."
            // the extension is "". For ".x" the whole string is kept as the name and the extension
            // is "x". With no dot, both the name and an empty extension result.
            int lastDot = image.ServerFileName.LastIndexOf('.');
            var nameWithoutExt = lastDot > 0 ? image.ServerFileName.Substring(0, lastDot) : image.ServerFileName;
            var ext = lastDot >= 0 && lastDot < image.ServerFileName.Length - 1 ? image.ServerFileName.Substring(lastDot + 1) : "";
            IsVideo = ext.Equals("webm", StringComparison.OrdinalIgnoreCase);
            var thumbFileName = IsVideo ? nameWithoutExt + ".png" : image.ServerFileName;
            // Invariant culture keeps the '/' and '.' separators literal; otherwise '/' would
            // become the current culture's date separator.
            var showDate = image.CreatedAt.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
            var thumbsDate = image.CreatedAt.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture);
            var showLink = $"https://imageban.ru/show/{showDate}/{nameWithoutExt}/{ext}";
            var thumbLink = $"https://{image.Server}/thumbs/{thumbsDate}/{thumbFileName}";
            // Link was checked non-empty above.
            var imageLink = image.Link!;
            // Для видео используем превью PNG вместо webm
            if (IsVideo)
            {
                // Overwrites the PreviewUrl copied in the constructor without raising a
                // notification, which matters only because this runs before any binding exists.
                PreviewUrl = thumbLink;
            }
            ShowLink = showLink;
            // The preview codes show the thumbnail linked to the show page. The inline codes embed
            // the full image link.
            BbCodePreview = $"[URL={showLink}][IMG]{thumbLink}[/IMG][/URL]";
            BbCodeInline = $"[URL=https://imageban.ru][IMG]{imageLink}[/IMG][/URL]";
            HtmlPreview = $"<a target=\"_blank\" href=\"{showLink}\"><img src=\"{thumbLink}\" border=\"0\" style='border: 1px solid #000000'></a>";
            HtmlInline = $"<a target=\"_blank\" href=\"{showLink}\"><img src=\"{imageLink}\" border=\"0\" style='border: 1px solid #000000'></a>";
            MdPreview = $"[![imageban]({thumbLink})]({showLink})";
            MdInline = $"[![imageban]({imageLink})](https://imageban.ru)";
        }
    }

    /// <summary>
    /// Окно «Мои изображения».
    /// Содержимое — единый UI из MyImagesView, который также используется как вкладка в MainWindow.
    /// </summary>
    public partial class MyImagesWindow : Window
    {
        public MyImagesWindow(string secretKey, string? filterAlbumId = null, string? filterAlbumName = null)
        {
            InitializeComponent();

            // Restores the size saved by OnClosing.
            Width = AppConfig.Instance.MyImagesWindowWidth;
            Height = AppConfig.Instance.MyImagesWindowHeight;
            // The title depends on the filter. With no album id it is the generic title. With an
            // id but no name it is the generic album title. Otherwise the album name is included.
            Title = string.IsNullOrEmpty(filterAlbumId)
                ? "Мои изображения"
                : string.IsNullOrEmpty(filterAlbumName)
                    ? "Изображения в альбоме"
                    : $"Изображения в альбоме «{filterAlbumName}»";
            // Replaces the window's content wholesale with the shared view that also serves as a
            // MainWindow tab.
            Content = new MyImagesView(secretKey, filterAlbumId, filterAlbumName);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // When maximized or minimized, ActualWidth/ActualHeight reflect that state, so
            // RestoreBounds supplies the normal-state size instead.
            var size = WindowState == WindowState.Normal
                ? new System.Windows.Size(ActualWidth, ActualHeight)
                : RestoreBounds.Size;
            // Non-positive sizes, such as those from an empty RestoreBounds, are not saved, so the
            // config keeps its earlier values.
            if (size.Width > 0 && size.Height > 0)
            {
                AppConfig.Instance.MyImagesWindowWidth = size.Width;
                AppConfig.Instance.MyImagesWindowHeight = size.Height;
                AppConfig.Instance.Save();
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);
            // Only an owning MainWindow gets its window group brought back to the front. Other
            // owners or no owner are left alone.
            if (Owner is MainWindow mainWindow)
                mainWindow.ActivateWindowGroup();
        }
    }
}
