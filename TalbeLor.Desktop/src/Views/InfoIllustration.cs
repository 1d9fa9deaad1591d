namespace TalbeLor.Desktop.Views;

/// <summary>The picture an InfoDialog shows above its message; None shows none.</summary>
public enum InfoIllustration
{
    None,
    OrientationMismatch,
    NoPhotosSelected,
    TooManyPhotosForPrint,
    DeleteSpread,
    ChronologyExperimental,
    PhotoIsNearTheEdge,
    PhotoStandsOut,
}
