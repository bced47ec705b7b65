namespace ImageBanUploader.Models;

/// <summary>Изображение из ответа API (загрузка, списки изображений).</summary>
public class ImageInfo
{
    public string? Id { get; set; }
    public string? Link { get; set; }
    public string? ImageUrl { get; set; }
    public string? PreviewUrl { get; set; }
    public int Size { get; set; }
    /// <summary>Имя для отображения (img_name).</summary>
    public string? Name { get; set; }
    public string? Server { get; set; }
    /// <summary>Имя файла на сервере (name), по нему строятся ссылки show и thumbs.</summary>
    public string? ServerFileName { get; set; }
    public string? ShortLink { get; set; }
    public int Views { get; set; }
    public bool Favorite { get; set; }
    public DateTime CreatedAt { get; set; }
}
