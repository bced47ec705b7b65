/*
 * Carries the id and name of the opened album, so the window can build the images view for it.
 */
using System;

namespace ImageBanUploader.Views;

/// <summary>Аргументы события открытия альбома для просмотра изображений.</summary>
public sealed class AlbumOpenedEventArgs : EventArgs
{
    public string AlbumId { get; }

    public string AlbumName { get; }

    public AlbumOpenedEventArgs(string albumId, string albumName)
    {
        AlbumId = albumId;
        AlbumName = albumName;
    }
}
