using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalbeLor.Core.Models;
using TalbeLor.Rendering;

namespace TalbeLor.Desktop.Views;

/// <summary>Collects export options + the output size/DPI preview.</summary>
public partial class ExportWindow : Window
{
    private readonly AlbumSettings _album;
    private readonly int _spreadCount = 1;
    private readonly int _current = 1;

    // Designer-only ctor; the live one always gets the album + current spread.
    public ExportWindow() => InitializeComponent();

    public ExportWindow(int spreadCount, int current, bool hasCover, AlbumSettings album, bool currentOnly = false) : this()
    {
        // At least one spread, and the current spread is kept within 1..count. The range box and
        // the current-only index both depend on this.
        _spreadCount = Math.Max(1, spreadCount);
        _current = Math.Clamp(current, 1, _spreadCount);
        _album = album;
        RangeTo.Text = _spreadCount.ToString();
        RangeCurrent.Content = Core.Texts.L10n.Format(Texts.Strings.CurrentSpreadOnly2, _current);
        IncludeCover.IsEnabled = hasCover;
        // A current-spread-only export starts with the cover unticked. Without a cover, it stays
        // unticked and disabled.
        IncludeCover.IsChecked = hasCover && !currentOnly;
        // The GLOBAL Range is a left-panel control; anything exported off the OPEN spread (Check for
        // print's "Find & fix", Get a project file's per-spread files) isn't *about* range at all —
        // those just pre-select "current spread only".
        if (currentOnly) RangeCurrent.IsChecked = true;
        if (!hasCover) ToolTip.SetTip(IncludeCover,
            Texts.Strings.SetUpACoverFirstTheCoverCardAtTheStartOfThe);

        // Events wired in code (not AXAML `Click=` + code-behind methods) so this is immune to
        // runtime-compiled-XAML's qualified-ctor quirk.
        // Format + bleed re-show the size preview.
        foreach (var radio in new[] { FormatJpg, FormatTiff, FormatPng, FormatPdf })
            radio.IsCheckedChanged += (_, _) => FormatChanged();
        ColorAdobeRgb.IsCheckedChanged += (_, _) => ColorSpaceHint.IsVisible = ColorAdobeRgb.IsChecked == true;
        IncludeBleed.IsCheckedChanged += (_, _) => UpdateSummary();
        RangeCustom.IsCheckedChanged += (_, _) => RangeFrom.IsEnabled = RangeTo.IsEnabled = RangeCustom.IsChecked == true;
        // Live readout beside the slider.
        QualitySlider.PropertyChanged += (_, e) =>
        {
            if (e.Property == Slider.ValueProperty) QualityValue.Text = ((int)QualitySlider.Value).ToString();
        };
        // This runs once up front so the enabled states and the size preview match the defaults
        // before the window shows.
        FormatChanged();
    }

    private void FormatChanged()
    {
        // PDF counts as lossy here, so the quality slider stays active for it.
        bool asLossy = FormatJpg.IsChecked == true || FormatPdf.IsChecked == true;
        QualityRow.IsEnabled = asLossy;
        QualityHint.IsVisible = !asLossy;
        // PDF is always sRGB — an embedded Adobe RGB profile doesn't survive being *placed* in a PDF
        // (Illustrator/InDesign colour-manage embedded images; browsers and Preview ignore them), so
        // the exact same pixels would print differently by opening channel. One colour space per
        // product, taped on the door.
        bool pdf = FormatPdf.IsChecked == true;
        ColorAdobeRgb.IsEnabled = !pdf;
        // The Adobe RGB option is disabled for PDF, so a selection left on it is moved to sRGB.
        // Otherwise the result would carry a colour space PDF never uses.
        if (pdf && ColorAdobeRgb.IsChecked == true) ColorSrgb.IsChecked = true;
        PdfColorNote.IsVisible = pdf;
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // The designer constructor leaves _album null, so there is nothing to preview.
        if (_album == null) return;
        bool bleed = IncludeBleed.IsChecked == true;
        // Negative bleed counts as none. With 3 mm bleed on a 400×200 mm spread, the output is
        // 406×206 mm.
        double bleedMm = bleed ? Math.Max(0, _album.BleedMm) : 0;
        double outW = _album.SpreadWidthMm + bleedMm * 2;
        double outH = _album.PageHeightMm + bleedMm * 2;
        OutputSizeText.Text = bleedMm > 0
            ? Core.Texts.L10n.Format(Texts.Strings.OutputPerSpreadMmMmTrimPlusMmBleedOnEvery,
                outW.ToString("0.#"), outH.ToString("0.#"), _album.SpreadWidthMm.ToString("0.#"), _album.PageHeightMm.ToString("0.#"), bleedMm.ToString("0.#"))
            : Core.Texts.L10n.Format(Texts.Strings.OutputPerSpreadMmTrimSizeNoBleedAdded, outW.ToString("0.#"), outH.ToString("0.#"));
        // A DPI of zero or less is raised to 1, so the pixel conversion always gets a positive
        // density.
        int dpi = Math.Max(1, _album.Dpi);
        int bleedPx = MillimeterConverter.ToPixels(bleedMm, dpi);
        // Trim and bleed are converted to pixels separately, then summed. The pixel size follows
        // each part's rounding rather than a conversion of outW.
        int pxW = MillimeterConverter.ToPixels(_album.SpreadWidthMm, dpi) + bleedPx * 2;
        int pxH = MillimeterConverter.ToPixels(_album.PageHeightMm, dpi) + bleedPx * 2;
        OutputPixelText.Text = FormatPdf.IsChecked == true
            ? Core.Texts.L10n.Format(Texts.Strings.OnePDFEachPageMmAtDPI, outW.ToString("0.#"), outH.ToString("0.#"), dpi)
            : Core.Texts.L10n.Format(Texts.Strings.PxAtDPI, pxW, pxH, dpi);
        NoBleedWarning.IsVisible = !bleed;
    }

    private void Export_Click(object? sender, RoutedEventArgs e)
    {
        // Null means all spreads. Only the current or custom choices produce an explicit list.
        IReadOnlyList<int>? indices = null;
        if (RangeCurrent.IsChecked == true) indices = new[] { _current };
        else if (RangeCustom.IsChecked == true)
        {
            if (!int.TryParse(RangeFrom.Text, out var from) || !int.TryParse(RangeTo.Text, out var to))
            { ErrorText.Text = Texts.Strings.EnterValidSpreadNumbersForTheRange; ErrorText.IsVisible = true; return; }
            // Out-of-range numbers are pulled to the nearest spread, then a reversed range is
            // swapped. With 5 spreads, "9 to 3" becomes 5 to 3, then 3 to 5. Indices stay 1-based.
            from = Math.Clamp(from, 1, _spreadCount); to = Math.Clamp(to, 1, _spreadCount);
            if (to < from) (from, to) = (to, from);
            var list = new List<int>(); for (int i = from; i <= to; i++) list.Add(i); indices = list;
        }
        // JpegQuality is always filled in, even for TIFF or PNG, where the hint says it goes
        // unused.
        Close(new ExportOptions
        {
            Format = FormatPdf.IsChecked == true ? ExportFormat.Pdf : FormatPng.IsChecked == true ? ExportFormat.Png : FormatTiff.IsChecked == true ? ExportFormat.Tiff : ExportFormat.Jpg,
            JpegQuality = (int)QualitySlider.Value,
            ColorSpace = ColorAdobeRgb.IsChecked == true ? ExportColorSpace.AdobeRgb : ExportColorSpace.Srgb,
            IncludeBleed = IncludeBleed.IsChecked == true,
            IncludeCover = IncludeCover.IsChecked == true,
            SpreadIndices = indices,
        });
    }

    /// <summary>
    /// A null result tells the caller nothing was chosen.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);
}
