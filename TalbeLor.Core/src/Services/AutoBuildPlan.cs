using TalbeLor.Core.Models;
using TalbeLor.Core.Texts;
namespace TalbeLor.Core.Services;

/// <summary>
/// The settings for filling an album's collages automatically.
/// </summary>
public sealed record AutoBuildPlan(int CollageCount, bool Gap, bool KeepAspect, AutoDensity Density,
    double PageWidthMm = 0, double PageHeightMm = 0, AutoBackground Background = AutoBackground.White,
    string BackgroundColor = "#FFFFFF");
