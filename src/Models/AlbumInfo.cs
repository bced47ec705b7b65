namespace ImageBanUploader.Models;

/// <summary>Альбом аккаунта; Id равен null у пункта «Вне альбома».</summary>
public class AlbumInfo
{
    public string? Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? Privacy { get; set; }
    public int ImageCount { get; set; }
    public string? Link { get; set; }
    public string? Password { get; set; }
    public DateTime? CreatedAt { get; set; }
}
