namespace ImageBanUploader
{
    /// <summary>Состояние элемента в списке загрузки.</summary>
    public enum UploadItemStatus
    {
        Pending,
        Uploading,
        Success,
        Error
    }
}
