/*
 * Wraps an album record as a bindable list item. The constructor copies the record's fields once,
 * and the display properties derive the label text, icon path and link visibility from them. Only
 * a change of selection raises PropertyChanged, so the derived values stay fixed after
 * construction.
 */
using System.ComponentModel;

namespace ImageBanUploader.Views;

public class AlbumItemViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Starts false, so every new item is unselected.
    /// </summary>
    private bool _isSelected;

    public string Id { get; }
    public string Name { get; }
    public string Description { get; }
    public string Privacy { get; }
    public int ImageCount { get; }
    public string Link { get; }
    public string Password { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Assigning the current value again raises no notification.
            if (_isSelected != value)
            {
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string? propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

    /// <summary>Текст с количеством изображений: «N изображений».</summary>
    public string ImageCountText => $"{ImageCount} изображений";

    /// <summary>Текст приватности для отображения.</summary>
    public string PrivacyText => Privacy switch
    {
        "public" => "Публичный",
        "hidden" => "Скрытый",
        "private" => "Скрытый",
        "secret" => "Защищён паролем",
        _ => Privacy ?? ""
    };

    /// <summary>Путь к иконке в зависимости от приватности альбома.</summary>
    public string PrivacyIconSource => Privacy switch
    {
        "public" => "/album_public_icon.png",
        "secret" => "/album_password_icon.png",
        _ => "/album_скрытый_icon.png"
    };

    /// <summary>
    /// True only for "public" albums with a non-empty Link, so a "secret" album that has a link
    /// still returns false.
    /// </summary>
    public bool ShowPublicationLink => Privacy == "public" && !string.IsNullOrEmpty(Link);

    /// <summary>
    /// Fields are copied as they are, with no null checks, so null strings from the record pass
    /// straight through.
    /// </summary>
    public AlbumItemViewModel(Models.AlbumInfo album)
    {
        Id = album.Id;
        Name = album.Name;
        Description = album.Description;
        Privacy = album.Privacy;
        ImageCount = album.ImageCount;
        Link = album.Link;
        Password = album.Password;
    }
}
