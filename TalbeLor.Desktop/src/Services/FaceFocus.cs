namespace TalbeLor.Desktop.Services;

/// <summary>
/// Stand-in for the face detector, an outside host these machines lack: it says no detector is
/// available and finds no face, so photos keep their centred framing.
/// </summary>
public static class FaceFocus
{
    public static bool IsAvailable => false;

    /// <summary>
    /// The centre of the faces in a photo, as shares (0-1) of its width and height. Without a
    /// detector none is found: false, with the photo's centre.
    /// </summary>
    public static bool TryFind(string file, out double x, out double y)
    {
        x = y = 0.5;
        return false;
    }
}
