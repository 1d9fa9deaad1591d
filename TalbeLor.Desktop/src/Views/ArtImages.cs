using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TalbeLor.Desktop.Services;

namespace TalbeLor.Desktop.Views;

/// <summary>The ART gallery's pictures: fetched from the gallery server and shown once they arrive.</summary>
public static class ArtImages
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Fetches the picture, decodes it at <paramref name="width"/> pixels and puts it into the
    /// image. A picture that cannot be fetched leaves the image empty; the task never fails, so a
    /// window can wait for all of its pictures at once.
    /// </summary>
    public static async Task LoadInto(Image picture, Uri uri, int width)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(uri);
            var bitmap = await Task.Run(() => Bitmap.DecodeToWidth(new MemoryStream(bytes), width));
            await Dispatcher.UIThread.InvokeAsync(() => picture.Source = bitmap);
        }
        catch (Exception ex)
        {
            Log.Error("ART picture could not be loaded: " + uri, ex);
        }
    }
}
