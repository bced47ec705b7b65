/*
 * Exposes the codes and links for publishing one image as getters, so upload rows and account
 * images can be shown by the same code windows.
 */
using System.Windows;

namespace ImageBanUploader
{
    /// <summary>Коды для публикации одного изображения (окна CodesWindow и AllCodesWindow).</summary>
    public interface IUploadCodesItem
    {
        string? ShowLink { get; }
        string? BbCodePreview { get; }
        string? BbCodeInline { get; }
        string? HtmlPreview { get; }
        string? HtmlInline { get; }
        string? MdPreview { get; }
        string? MdInline { get; }
        string? ShortLink { get; }
        string? DirectLink { get; }
        Visibility ImageOnlyCodesVisibility { get; }
    }
}
