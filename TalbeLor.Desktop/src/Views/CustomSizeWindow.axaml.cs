using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Storage;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// For a size no preset has: type the page (width x height), the print quality (dpi), the bleed and the
/// safe margin, or drop a Photoshop template (.psd) of that album on the window and it reads them for you.
/// The result can also be saved as a preset under a name.
/// </summary>
public partial class CustomSizeWindow : Window
{
    private double _widthMm = 300, _heightMm = 300, _bleedMm = 3, _safeMm = 10;
    private int _dpi = 300;
    /// <summary>mm, cm or in - only for how the boxes show and read the size; <see cref="_widthMm"/> and the rest
    /// are always millimeters.</summary>
    private string _unit = "mm";
    /// <summary>
    /// Set while the code itself fills boxes or unit buttons, so Field_Changed does not read them
    /// back and Unit_Changed does not save the unit to the settings.
    /// </summary>
    private bool _writing;

    public CustomSizeWindow() => InitializeComponent();

    /// <summary>Opens the window filled with a size.</summary>
    /// <param name="templateToRead">A Photoshop template to read right away, as if it was dropped on the
    /// window - <c>null</c> (the usual case) to start from the given size.</param>
    public CustomSizeWindow(double widthMm, double heightMm, int dpi, double bleedMm, double safeMm,
                            string? templateToRead = null) : this()
    {
        _widthMm = widthMm;
        _heightMm = heightMm;
        _dpi = dpi;
        _bleedMm = bleedMm;
        _safeMm = safeMm;
        // the unit this window shows is remembered - but only mm, cm and in are offered here; whatever else
        // somehow got into the settings has to come out as millimeters in the boxes.
        var saved = TalbeLor.Desktop.Services.SettingsStore.Current.SizeUnit;
        // Any other stored value shows as millimeters here.
        _unit = saved is "cm" or "in" ? TalbeLor.Desktop.Services.SettingsStore.Current.SizeUnit : "mm";

        // Checking a unit button fires Unit_Changed, which calls WriteLengths. The flag keeps that
        // unit from being saved as the user's choice.
        _writing = true;
        DpiBox.Text = dpi.ToString(CultureInfo.InvariantCulture);
        (_unit == "cm" ? UnitCm : _unit == "in" ? UnitIn : UnitMm).IsChecked = true;
        _writing = false;

        foreach (var box in new[] { WidthBox, HeightBox, BleedBox, SafeBox, DpiBox })
            box.TextChanged += Field_Changed;

        // a Photoshop file dropped on the window imports the size off it.
        AddHandler(DragDrop.DragOverEvent,
            (_, e) => { e.DragEffects = DroppedPsd(e) is null ? DragDropEffects.None : DragDropEffects.Copy; e.Handled = true; });
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (DroppedPsd(e) is { } path) { e.Handled = true; ImportTemplate(path); }
        });

        // The boxes are filled from the given size first, so a template that fails to read still
        // leaves a complete size showing.
        WriteLengths();
        if (templateToRead is not null)
            ImportTemplate(templateToRead);

        Opened += (_, _) => { WidthBox.Focus(); WidthBox.SelectAll(); };  // start typing on the width straight away
    }

    // ---- the boxes -------------------------------------------------------------------------------
    // Inside the program every length is in millimeters (_widthMm and the rest); only the boxes speak the
    // user's unit.

    /// <summary>How many millimeters one unit is.</summary>
    private static double PerUnit(string unit) => unit switch { "cm" => 10, "in" => 25.4, _ => 1 };

    /// <summary>A millimeter length, as the boxes show it - rounded to two decimals for mm, three for cm,
    /// four for inch, then trailing zeros dropped.</summary>
    private string Show(double mm)
    {
        // For example, 300 mm in inches is 11.811023…, shown as "11.811".
        var v = mm / PerUnit(_unit);
        return _unit == "cm" ? v.ToString("0.###", CultureInfo.InvariantCulture)
               : _unit == "in" ? v.ToString("0.####", CultureInfo.InvariantCulture)
               : v.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private string UnitLabel => _unit switch { "cm" => Strings.UnitCm, "in" => Strings.UnitInch, _ => Strings.UnitMm };

    private void Unit_Changed(object? sender, RoutedEventArgs e)
    {
        // Ignores the button being unchecked, so only the newly checked one acts. The null check
        // skips events raised before the named controls exist.
        if (sender is not RadioButton { IsChecked: true } r || WidthBox is null) return;
        _unit = r == UnitCm ? "cm" : r == UnitIn ? "in" : "mm";
        // Remembered for next time - unless the window is setting the unit itself.
        if (!_writing)
        {
            SettingsStore.Current.SizeUnit = _unit;
            SettingsStore.Save();
        }
        WriteLengths();
    }

    /// <summary>Shows the current millimeter sizes in the boxes, in the current unit.</summary>
    private void WriteLengths()
    {
        _writing = true;
        WidthLabel.Text  = string.Format(Strings.PageWidthIn, UnitLabel);
        HeightLabel.Text = string.Format(Strings.PageHeightIn, UnitLabel);
        BleedLabel.Text  = string.Format(Strings.BleedIn, UnitLabel);
        SafeLabel.Text   = string.Format(Strings.SafeMarginIn, UnitLabel);
        WidthBox.Text = Show(_widthMm);
        HeightBox.Text = Show(_heightMm);
        BleedBox.Text = Show(_bleedMm);
        SafeBox.Text = Show(_safeMm);
        _writing = false;
        Refresh();
    }

    private static double? Parse(string? text)
    {
        var s = (text ?? "").Trim().Replace(',', '.');
        // A comma is accepted as the decimal mark, so "2,5" reads as 2.5. A negative number counts
        // as unreadable and gives null.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : null;
    }

    /// <summary>A box changed - read it back into the millimeter fields and refresh.</summary>
    private void Field_Changed(object? sender, TextChangedEventArgs e)
    {
        if (_writing) return;
        var per = PerUnit(_unit);
        // Text that does not parse, or is negative, leaves the millimeter value as it was. The
        // summary then keeps showing the last valid size, which is why Use_Click reads the boxes
        // again.
        if (ReferenceEquals(sender, WidthBox))  { if (Parse(WidthBox.Text)  is { } w) _widthMm  = w * per; }
        if (ReferenceEquals(sender, HeightBox)) { if (Parse(HeightBox.Text) is { } h) _heightMm = h * per; }
        if (ReferenceEquals(sender, BleedBox))  { if (Parse(BleedBox.Text)  is { } b) _bleedMm  = b * per; }
        if (ReferenceEquals(sender, SafeBox))   { if (Parse(SafeBox.Text)   is { } s) _safeMm   = s * per; }
        // A DPI of zero or less, or text that is not a whole number, keeps the previous _dpi.
        if (ReferenceEquals(sender, DpiBox))    { if (int.TryParse(DpiBox.Text?.Trim(), out var d) && d > 0) _dpi = d; }
        Refresh();
    }

    /// <summary>Pixels at <paramref name="dpi"/>, rounded.</summary>
    private static int Px(double mm, int dpi) => (int)Math.Round(mm / 25.4 * dpi, MidpointRounding.AwayFromZero);

    private void Refresh()
    {
        // With no usable width, height or DPI, nothing is summed. The summary is blanked and the
        // warnings are hidden.
        if (_widthMm <= 0 || _heightMm <= 0 || _dpi <= 0)
        {
            SummaryText.Text = "";
            WarningText.IsVisible = false;
            return;
        }
        var spreadW = _widthMm * 2;     // two pages

        SummaryText.Text = string.Format(Strings.CustomSummary,
            Show(spreadW), Show(_heightMm), UnitLabel,                       // the page pair
            Show(spreadW + 2 * _bleedMm), Show(_heightMm + 2 * _bleedMm),    // with the bleed
            Px(spreadW, _dpi) + 2 * Px(_bleedMm, _dpi),                      // in pixels
            Px(_heightMm, _dpi) + 2 * Px(_bleedMm, _dpi), _dpi);

        var warnings = new List<string>();
        // Only one size warning is shown. A page too small on one side is not also checked for
        // being too large.
        if (_widthMm < 50 || _heightMm < 50)
            warnings.Add(string.Format(Strings.WarnPageSmall, UnitLabel));
        else if (_widthMm > 700 || _heightMm > 700)
            warnings.Add(string.Format(Strings.WarnPageLarge, UnitLabel));
        if (_bleedMm <= 0)
            warnings.Add(Strings.WarnNoBleed);
        else if (_bleedMm > 10)
            warnings.Add(Strings.WarnBigBleed);
        if (_safeMm <= 0)
            warnings.Add(Strings.WarnNoSafe);
        else if (_safeMm * 2 >= Math.Min(_widthMm, _heightMm))
            warnings.Add(Strings.WarnSafeTooBig);
        if (_dpi < 300)
            warnings.Add(Strings.WarnLowDpi);
        else if (_dpi > 600)
            warnings.Add(Strings.WarnHighDpi);
        WarningText.Text = string.Join("\n", warnings.Select(w => "⚠ " + w));
        WarningText.IsVisible = warnings.Count > 0;
    }

    // ---- a template from the album ---------------------------------------------------------------

    /// <summary>Picks a Photoshop template and reads it into the window's size fields - the same path as
    /// dropping a file on the window.</summary>
    private async void Import_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Strings.ChooseYourLabsAlbumTemplate,
            FileTypeFilter = [new FilePickerFileType(Strings.PhotoshopTemplate) { Patterns = ["*.psd"] }],
        });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            ImportTemplate(path);
    }

    /// <summary>The dropped file's path, if it's a .psd - <c>null</c> otherwise.</summary>
    private static string? DroppedPsd(DragEventArgs e)
    {
        try
        {
            // TryGetFiles can give null for a drop without files. The first .psd among several
            // dropped files wins.
            return e.DataTransfer.TryGetFiles()?
                .Select(f => f.TryGetLocalPath())
                .OfType<string>()
                .FirstOrDefault(p => string.Equals(Path.GetExtension(p), ".psd", StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }   // reading the drop data can fail - same as no file
    }

    /// <summary>Reads a Photoshop template, fills the size fields and the name with what's in it and shows
    /// the result under the size boxes.</summary>
    internal void ImportTemplate(string path)
    {
        var name = System.IO.Path.GetFileName(path);
        AlbumTemplateSpec spec;
        try
        {
            // the current bleed is what the reader falls back on when the file doesn't give one.
            spec = PsdAlbumTemplateReader.Read(path, _bleedMm);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            ShowTemplateResult(string.Format(Strings.CouldNotReadFile, name),
                string.Format(Strings.NotAPhotoshopFile, ex.Message), ok: false);
            return;
        }

        // A template whose page comes out zero or negative is not applied. The current size stays
        // untouched.
        if (spec.PageWidthMm <= 0 || spec.PageHeightMm <= 0)
        {
            ShowTemplateResult(string.Format(Strings.CouldNotReadFile, name), Strings.NoPageLeftOnceTheBleedWasTakenOff, ok: false);
            return;
        }
        _widthMm = spec.PageWidthMm;
        _heightMm = spec.PageHeightMm;
        // A template without a bleed or safe margin keeps the values already in the window.
        if (spec.BleedMm is { } b) _bleedMm = b;
        if (spec.SafeMarginMm is { } s) _safeMm = s;
        _dpi = spec.Dpi;
        // The DPI box is filled under the flag because _dpi is already set. The lengths and labels
        // follow in WriteLengths.
        _writing = true;
        DpiBox.Text = spec.Dpi.ToString(CultureInfo.InvariantCulture);
        NameBox.Text = spec.Name;
        _writing = false;
        WriteLengths();

        var notes = new List<string>
        {
            spec.MatchesTemplatePixels
                ? string.Format(Strings.ExportsExactlyTheTemplatesSize, spec.WidthPx, spec.HeightPx)
                : string.Format(Strings.TheTemplateSizeDiffers, spec.WidthPx, spec.HeightPx),
        };
        notes.AddRange(spec.Notes);
        // Shown as fine only when the reader added no notes. A differing pixel size alone does not
        // make it a warning.
        ShowTemplateResult(string.Format(Strings.ReadFromPsd, spec.Name), string.Join("\n", notes), ok: spec.Notes.Count == 0);
    }

    /// <summary>The result of reading a template, under the size boxes.</summary>
    private void ShowTemplateResult(string title, string text, bool ok)
    {
        TemplateInfoTitle.Text = title;
        TemplateInfoText.Text = text;
        TemplateInfoPanel.Background = new Avalonia.Media.SolidColorBrush(
            ok ? Avalonia.Media.Color.FromRgb(0x1B, 0x2A, 0x22) : Avalonia.Media.Color.FromRgb(0x2E, 0x27, 0x17));
        TemplateInfoPanel.BorderBrush = new Avalonia.Media.SolidColorBrush(
            ok ? Avalonia.Media.Color.FromRgb(0x2F, 0x5C, 0x45) : Avalonia.Media.Color.FromRgb(0x7A, 0x5E, 0x22));
        TemplateInfoPanel.IsVisible = true;
    }

    private void SavePreset_Changed(object? sender, RoutedEventArgs e)
    {
        // The checkbox starts checked in the XAML, so this can run while the window loads, before
        // NameBox is assigned.
        if (NameBox is not null)
            NameBox.IsEnabled = SavePresetCheck.IsChecked ?? false;
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);

    private void Use_Click(object? sender, RoutedEventArgs e)
    {
        // The boxes are checked as typed, since the millimeter fields may still hold an earlier
        // valid value.
        if (Parse(WidthBox.Text) is not > 0 || Parse(HeightBox.Text) is not > 0)
        { ErrorText.Text = Strings.EnterThePageWidthAndHeight; return; }
        if (Parse(BleedBox.Text) is null || Parse(SafeBox.Text) is null || !int.TryParse(DpiBox.Text?.Trim(), out var dpi) || dpi <= 0)
        { ErrorText.Text = Strings.CheckDpiBleedAndSafeMargin; return; }
        var saveAsPreset = SavePresetCheck.IsChecked ?? false;
        if (saveAsPreset && string.IsNullOrWhiteSpace(NameBox.Text))
        { ErrorText.Text = Strings.GiveThePresetAName; return; }

        // Lengths come from the millimeter fields and the DPI from the box just checked. The name
        // is passed only when saving as a preset, trimmed.
        Close(new CustomSize(_widthMm, _heightMm, _bleedMm, _safeMm, dpi, saveAsPreset ? NameBox.Text!.Trim() : null));
    }
}
