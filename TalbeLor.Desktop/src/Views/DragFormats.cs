using System.Collections.Generic;
using System.Globalization;
using Avalonia.Input;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Lets photos, placed photo boxes and collage photos ride a drag as text
/// marked with a prefix ("GALREVIK-PHOTOS:id;id") instead of file paths.
/// </summary>
public static class DragFormats
{
    private const string PhotosMark = "GALREVIK-PHOTOS:";
    private const string PlacedMark = "GALREVIK-PLACED:";
    private const string CollageMark = "GALREVIK-COLLAGE:";

    public static IReadOnlyList<string> PhotoIds(DragEventArgs e)
    {
        // Anything that is not text or lacks the photos mark gives an empty list, never null, so
        // callers can test Count alone.
        var text = Text(e);
        if (text is null || !text.StartsWith(PhotosMark, System.StringComparison.Ordinal))
            return System.Array.Empty<string>();
        // Blank and padded ids are dropped, so "GALREVIK-PHOTOS:a; ;b" gives just "a" and "b".
        return text[PhotosMark.Length..].Split(
            ';', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
    }

    /// <summary>The photo box being dragged and the spread it lives on.</summary>
    public static (string BoxId, string SpreadId)? Placed(DragEventArgs e)
    {
        var text = Text(e);
        if (text is null || !text.StartsWith(PlacedMark, System.StringComparison.Ordinal))
            return null;
        // The box id and spread id must not hold '|' themselves; with one more bar there are three
        // parts and the drag reads as nothing.
        var parts = text[PlacedMark.Length..].Split('|');
        return parts.Length == 2 ? (parts[0], parts[1]) : null;
    }

    /// <summary>The collage photo being dragged, by its index in the collage.</summary>
    public static int? Collage(DragEventArgs e)
    {
        var text = Text(e);
        // Only a whole integer after the mark counts; "GALREVIK-COLLAGE:x" or a bare mark gives
        // null.
        return text is not null && text.StartsWith(CollageMark, System.StringComparison.Ordinal)
            && int.TryParse(text[CollageMark.Length..], out var i) ? i : null;
    }

    /// <summary>
    /// Invariant culture keeps the index plain digits, so int.TryParse on the other side reads it
    /// back.
    /// </summary>
    public static DataTransfer ForCollage(int index) => Of(CollageMark + index.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// An id holding ';' would come back split in two.
    /// </summary>
    public static DataTransfer ForPhotos(IEnumerable<string> ids) => Of(PhotosMark + string.Join(';', ids));

    public static DataTransfer ForPlacedPhoto(string boxId, string spreadId) => Of(PlacedMark + boxId + "|" + spreadId);

    private static DataTransfer Of(string text)
    {
        var transfer = new DataTransfer();
        transfer.Add(DataTransferItem.CreateText(text));
        return transfer;
    }

    /// <summary>
    /// Reading the text can throw for some drag sources; that is treated the same as no text at
    /// all.
    /// </summary>
    private static string? Text(DragEventArgs e)
    {
        try { return e.DataTransfer.TryGetText(); }
        catch { return null; }
    }
}
