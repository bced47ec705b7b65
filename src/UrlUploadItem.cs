/*
 * Holds the row state for one image uploaded by URL rather than from disk. The URL is fixed at
 * construction, and the thumbnail, status, error and link and code strings raise PropertyChanged
 * for bindings. Upload progress is not reported here: Status alone drives Progress, setting it to
 * 100 on Success and 0 otherwise. IsIndeterminate lets a bar animate while Uploading. Computed
 * display properties refresh because the setters they depend on raise their names, and the code
 * windows share this data through IUploadCodesItem.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageBanUploader
{
    public class UrlUploadItem : INotifyPropertyChanged, IUploadCodesItem
    {
        private BitmapImage _thumbnail;
        private UploadItemStatus _status;
        private double _progress;
        private string _errorMessage;
        private string _showLink;
        private string _bbCodePreview;
        private string _bbCodeInline;
        private string _htmlPreview;
        private string _htmlInline;
        private string _mdPreview;
        private string _mdInline;
        private string _shortLink;
        private string _directLink;

        /// <summary>
        /// The URL is stored as given, with no validation or trimming here.
        /// </summary>
        public UrlUploadItem(string url)
        {
            Url = url;
        }

        public string Url { get; }

        public BitmapImage Thumbnail
        {
            get => _thumbnail;
            set { _thumbnail = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Progress is assigned last, through its own setter, so its notification fires after the
        /// status ones. Any earlier Progress value is overwritten on each status change: moving to
        /// Error resets it to 0, and Success sets it to 100.
        /// </summary>
        public UploadItemStatus Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(StatusBrush));
                OnPropertyChanged(nameof(IsIndeterminate));
                OnPropertyChanged(nameof(ThumbnailBackground));
                OnPropertyChanged(nameof(ErrorIconVisibility));
                // Every status except Success, including Uploading, maps to 0 here.
                Progress = value == UploadItemStatus.Success ? 100 : 0;
            }
        }

        /// <summary>
        /// Only Progress itself is raised, because StatusText for URL items does not read it.
        /// </summary>
        public double Progress
        {
            get => _progress;
            set { _progress = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// StatusText is raised again because the Error text includes this message.
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusText));
            }
        }

        /// <summary>
        /// CodesVisibility depends only on ShowLink, so it is raised here alongside ShowLink.
        /// </summary>
        public string ShowLink
        {
            get => _showLink;
            set
            {
                _showLink = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CodesVisibility));
            }
        }

        public string BbCodePreview
        {
            get => _bbCodePreview;
            set { _bbCodePreview = value; OnPropertyChanged(); }
        }

        public string BbCodeInline
        {
            get => _bbCodeInline;
            set { _bbCodeInline = value; OnPropertyChanged(); }
        }

        public string HtmlPreview
        {
            get => _htmlPreview;
            set { _htmlPreview = value; OnPropertyChanged(); }
        }

        public string HtmlInline
        {
            get => _htmlInline;
            set { _htmlInline = value; OnPropertyChanged(); }
        }

        public string MdPreview
        {
            get => _mdPreview;
            set { _mdPreview = value; OnPropertyChanged(); }
        }

        public string MdInline
        {
            get => _mdInline;
            set { _mdInline = value; OnPropertyChanged(); }
        }

        public string ShortLink
        {
            get => _shortLink;
            set { _shortLink = value; OnPropertyChanged(); }
        }

        public string DirectLink
        {
            get => _directLink;
            set { _directLink = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Collapsed while ShowLink is null or empty, so the codes panel appears only after a link
        /// is set.
        /// </summary>
        public Visibility CodesVisibility =>
            string.IsNullOrEmpty(ShowLink) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Always Visible, so AllCodesWindow also counts URL items among the items whose inline
        /// codes and direct links it joins.
        /// </summary>
        public Visibility ImageOnlyCodesVisibility => Visibility.Visible;

        /// <summary>
        /// True only while Uploading; the Status setter raises it on every change.
        /// </summary>
        public bool IsIndeterminate => Status == UploadItemStatus.Uploading;

        /// <summary>
        /// Uploading shows fixed text instead of a percentage. Error appends ErrorMessage, and a
        /// null message leaves only the prefix.
        /// </summary>
        public string StatusText => Status switch
        {
            UploadItemStatus.Pending => "",
            UploadItemStatus.Uploading => "Загрузка...",
            UploadItemStatus.Success => "Готово",
            UploadItemStatus.Error => "Ошибка: " + ErrorMessage,
            _ => ""
        };

        /// <summary>
        /// Each read builds a new brush for Success and Error, while every other status returns the
        /// shared stock gray brush.
        /// </summary>
        public Brush StatusBrush => Status switch
        {
            UploadItemStatus.Success => new SolidColorBrush(Color.FromRgb(76, 175, 80)),
            UploadItemStatus.Error => new SolidColorBrush(Color.FromRgb(244, 67, 54)),
            _ => Brushes.Gray
        };

        /// <summary>
        /// Only Error gets its own background; all other statuses share the neutral one.
        /// </summary>
        public Brush ThumbnailBackground => Status == UploadItemStatus.Error
            ? new SolidColorBrush(Color.FromRgb(253, 236, 234))
            : new SolidColorBrush(Color.FromRgb(238, 238, 238));

        public Visibility ErrorIconVisibility =>
            Status == UploadItemStatus.Error ? Visibility.Visible : Visibility.Collapsed;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the property name when none is passed, and the
        /// null-conditional call skips raising when there are no subscribers.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
