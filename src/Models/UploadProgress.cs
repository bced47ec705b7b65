namespace ImageBanUploader.Models;

/// <summary>Ход отправки файла: сколько байт прочитано из общего объёма.</summary>
public class UploadProgress
{
    public long BytesSent { get; set; }
    public long TotalBytes { get; set; }
    public double Percentage => TotalBytes > 0 ? BytesSent * 100.0 / TotalBytes : 0;
}
