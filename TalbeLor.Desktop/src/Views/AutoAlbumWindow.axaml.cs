/*
 * Runs the dialog that collects the options for automatic collage building and closes with them as
 * an AutoBuildPlan. The constructor fills the summary texts, builds one clickable swatch per paper
 * tone and then applies the defaults. Picking a density asks AutoAlbumPlanner for a suggested
 * collage count. Every count change, whether typed, stepped or suggested, is clamped to between 1
 * and the photo count and refreshes the per-collage hint. The gap and aspect choices live only in
 * their toggle states and are read when Create is clicked; Cancel closes with null.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Texts;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// One dialog for the whole flow: it opens with the workspace's photos, proposes a number
/// of collages, and returns the build plan the moment the user agrees.
/// </summary>
public partial class AutoAlbumWindow : Window
{
    // The candidate paper tones.
    private static readonly string[] PaperTones =
        ["#FFFFFF", "#F1EEE9", "#EDE6DA", "#E4E1DA", "#2B2B2B", "#101216", "#D9CBB8", "#C8D3CC"];

    /// <summary>
    /// Stays at 1 unless the other constructor raises it, so the clamps always have a maximum of at
    /// least 1.
    /// </summary>
    private readonly int _photoCount = 1;
    private AutoDensity _density = AutoDensity.Medium;
    private int _collageCount = 1;
    private AutoBackground _background = AutoBackground.White;
    /// <summary>
    /// Goes into the plan whatever background mode is chosen; it only changes when a swatch is
    /// clicked.
    /// </summary>
    private string _fixedColor = "#F1EEE9";

    public AutoAlbumWindow()
    {
        InitializeComponent();
    }

    public AutoAlbumWindow(int photoCount, bool fromSelection, int replacesCollages) : this()
    {
        // A photo count of 0 or less becomes 1, so a zero or negative count never reaches the
        // clamps.
        _photoCount = System.Math.Max(1, photoCount);
        PhotoCountText.Text = string.Format(Strings.PhotosReady,
            Language.Count(_photoCount, Strings.PhotoCountOne, Strings.PhotoCountOther))
            + (fromSelection ? Strings.TheOnesSelectedInTheGallery : "");
        // The note stays empty unless some existing collages will be replaced.
        ReplaceNote.Text = replacesCollages > 0
            ? string.Format(Strings.CollagesAreReplaced,
                  Language.Count(replacesCollages, Strings.CollageCountOne, Strings.CollageCountOther))
            : "";

        foreach (var tone in PaperTones)
        {
            var swatch = new Border
            {
                Width = 30, Height = 22, CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1), BorderBrush = Brush.Parse("#778393"),
                Background = Brush.Parse(tone), Cursor = new Cursor(StandardCursorType.Hand)
            };
            ToolTip.SetTip(swatch, tone);
            // Each handler captures its own loop tone, so clicking a swatch stores that colour and
            // shows it in the preview.
            swatch.PointerPressed += (_, _) =>
            {
                _fixedColor = tone;
                FixedSwatch.Background = Brush.Parse(tone);
            };
            FixedColors.Children.Add(swatch);
        }

        // Any typed number is clamped to the photo count.
        CountBox.TextChanged += (_, _) =>
        {
            // Empty or non-numeric text leaves the count as it was. The box is not rewritten here,
            // so it can still show 50 while the count is clamped to 12.
            if (int.TryParse(CountBox.Text, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int typed))
            {
                _collageCount = System.Math.Clamp(typed, 1, _photoCount);
                UpdateHint();
            }
        };

        // This runs after the TextChanged handler is attached, so SetCount's write to CountBox
        // also passes through it, parsing back the same value.
        SetDensity(AutoDensity.Medium); // also proposes a count for this many photos
        Pick(GapButton, GluedButton);
        Pick(KeepButton, UniformButton);
        SetBackground(AutoBackground.White);
    }

    /// <summary>Turn one toggle of a pair on and the other off - two-state groups done with
    /// plain ToggleButtons.</summary>
    private static void Pick(ToggleButton on, params ToggleButton[] off)
    {
        on.IsChecked = true;
        foreach (var b in off)
            b.IsChecked = false;
    }

    private void Density_Click(object? sender, RoutedEventArgs e)
    {
        // Any sender other than the airy and busy buttons, including MediumButton, maps to Medium.
        SetDensity(sender == AiryButton ? AutoDensity.Airy
                 : sender == BusyButton ? AutoDensity.Busy
                 : AutoDensity.Medium);
    }

    private void SetDensity(AutoDensity density)
    {
        _density = density;
        AiryButton.IsChecked = density == AutoDensity.Airy;
        MediumButton.IsChecked = density == AutoDensity.Medium;
        BusyButton.IsChecked = density == AutoDensity.Busy;
        // Changing density replaces any count the user set before.
        SetCount(AutoAlbumPlanner.SuggestCollageCount(_photoCount, density));
    }

    /// <summary>
    /// At 1, minus stays at 1; at the photo count, plus stays there.
    /// </summary>
    private void CountMinus_Click(object? sender, RoutedEventArgs e) => SetCount(_collageCount - 1);
    private void CountPlus_Click(object? sender, RoutedEventArgs e) => SetCount(_collageCount + 1);

    private void SetCount(int n)
    {
        _collageCount = System.Math.Clamp(n, 1, _photoCount);
        // The text is written in invariant culture, so the TextChanged handler's invariant parse
        // reads it back unchanged.
        CountBox.Text = _collageCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        UpdateHint();
    }

    private void UpdateHint()
    {
        // If the groups are uneven, for example 3, 3 and 4 photos, the hint shows the range 3 to
        // 4. If every group is the same size, it shows one number. No groups gives an empty hint.
        var groups = AutoAlbumPlanner.Allocate(_photoCount, _collageCount);
        PerCollageHint.Text = groups.Count == 0
            ? ""
            : groups.Min() == groups.Max()
                ? string.Format(Strings.PhotosPerCollage, groups.Min())
                : string.Format(Strings.PhotosPerCollage2, groups.Min(), groups.Max());
    }

    /// <summary>
    /// The clicked toggle is forced on, so clicking the one that is already on cannot turn both
    /// off. Any sender other than GluedButton counts as GapButton.
    /// </summary>
    private void Gap_Click(object? sender, RoutedEventArgs e) =>
        Pick(sender == GluedButton ? GluedButton : GapButton, sender == GluedButton ? GapButton : GluedButton);

    private void Aspect_Click(object? sender, RoutedEventArgs e) =>
        Pick(sender == UniformButton ? UniformButton : KeepButton, sender == UniformButton ? KeepButton : UniformButton);

    private void Background_Click(object? sender, RoutedEventArgs e)
    {
        // Any sender not matched falls back to White.
        SetBackground(sender == FixedButton ? AutoBackground.Fixed
                    : sender == DominantButton ? AutoBackground.Dominant
                    : sender == GradientButton ? AutoBackground.DominantGradient
                    : AutoBackground.White);
    }

    private void SetBackground(AutoBackground mode)
    {
        _background = mode;
        WhiteButton.IsChecked = mode == AutoBackground.White;
        FixedButton.IsChecked = mode == AutoBackground.Fixed;
        DominantButton.IsChecked = mode == AutoBackground.Dominant;
        GradientButton.IsChecked = mode == AutoBackground.DominantGradient;
        FixedColors.IsVisible = mode == AutoBackground.Fixed;
    }

    private void Create_Click(object? sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so == true reads an unset toggle as false.
        Close(new AutoBuildPlan(
            _collageCount,
            GapButton.IsChecked == true,
            KeepButton.IsChecked == true,
            _density,
            0, 0,
            _background,
            _fixedColor));
    }

    /// <summary>
    /// A null result tells the caller awaiting the dialog that nothing should be built.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);
}
