/*
 * Shows a pager whose page number buttons and previous/next buttons raise PageRequested with the
 * target page number, counting from the page last passed to Show.
 */
using System.Windows;
using System.Windows.Controls;

namespace ImageBanUploader.Views;

/// <summary>Навигация по страницам списков «Мои изображения» и «Мои альбомы».</summary>
public partial class PagerBar : UserControl
{
    /// <summary>
    /// Previous/next requests are computed as one below or above this value.
    /// </summary>
    private int _page = 1;

    /// <summary>Пользователь выбрал страницу (номер страницы).</summary>
    public event EventHandler<int>? PageRequested;

    public PagerBar()
    {
        InitializeComponent();
    }

    public void Show(int page, int totalPages)
    {
        _page = page;
        PagesList.ItemsSource = PageNumberItem.ForPages(page, totalPages);
        // Example: page 1 of 1 disables both buttons, and 0 total pages also disables next.
        PrevPageButton.IsEnabled = page > 1;
        NextPageButton.IsEnabled = page < totalPages;
    }

    private void PrevPageButton_Click(object sender, RoutedEventArgs e) => PageRequested?.Invoke(this, _page - 1);

    private void NextPageButton_Click(object sender, RoutedEventArgs e) => PageRequested?.Invoke(this, _page + 1);

    private void PageButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from elements not bound to a PageNumberItem with an int Page are ignored.
        if (sender is FrameworkElement { DataContext: PageNumberItem { Page: int page } })
            PageRequested?.Invoke(this, page);
    }
}
