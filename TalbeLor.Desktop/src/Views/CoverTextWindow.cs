using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Texts;
using TalbeLor.Desktop.Views;

namespace TalbeLor.Editor.Geometry;

/// <summary>
/// A text on the cover: its words, font, size, style and colour. The window edits the text it is
/// given in place when OK is pressed; ShowDialog answers true then, false when cancelled.
/// </summary>
public sealed class CoverTextWindow : Window
{
    private readonly TextItem _text;
    private readonly Func<IReadOnlyList<string>> _palette;
    private readonly TextBox _content = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, MaxHeight = 160 };
    private readonly ComboBox _font = new() { HorizontalAlignment = HorizontalAlignment.Stretch, MaxDropDownHeight = 360 };
    private readonly NumericUpDown _size = new() { Minimum = 1, Maximum = 400, Increment = 1, FormatString = "0.#", Width = 120, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ToggleButton _bold = new() { Content = Strings.B, FontWeight = FontWeight.Bold, Width = 34, Height = 30 };
    private readonly ToggleButton _italic = new() { Content = Strings.I, FontStyle = FontStyle.Italic, Width = 34, Height = 30 };
    private readonly Button _colour = new() { Width = 30, Height = 30, MinWidth = 0, Padding = new Thickness(0), BorderThickness = new Thickness(1) };
    private string _colourHex;

    /// <param name="text">The text to edit.</param>
    /// <param name="palette">The colours the colour picker offers besides its basic ones.</param>
    public CoverTextWindow(TextItem text, Func<IReadOnlyList<string>> palette)
    {
        Ui.Dress(this, Strings.CoverText, 420);
        _text = text;
        _palette = palette;
        _colourHex = text.ColorHex;

        // Only non-blank family names that do not start with a dot are listed. Each is listed once
        // whatever its case, sorted without regard to case.
        var families = SKFontManager.Default.GetFontFamilies()
            .Where(f => !string.IsNullOrWhiteSpace(f) && !f.StartsWith('.'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The text's own family stays on offer even when this computer lacks it.
        var first = text.FontFamily.Split(',')[0].Trim();
        // Inserted at the top, so a family missing here is the first item on the list. This also
        // means the First call below never throws, even for an empty name.
        if (!families.Contains(first, StringComparer.OrdinalIgnoreCase)) families.Insert(0, first);
        _font.ItemsSource = families;
        // Only the first name of a comma-separated family list is matched. Pressing OK writes that
        // single name back and drops the rest of the list.
        _font.SelectedItem = families.First(f => string.Equals(f, first, StringComparison.OrdinalIgnoreCase));

        _content.Text = text.Text;
        // Clamped to the control's range of 1 to 400. OK writes the clamped value back even if it
        // is untouched, so a 500 pt text comes back as 400 pt.
        _size.Value = (decimal)Math.Clamp(text.FontSizePt, 1, 400);
        _bold.IsChecked = text.Bold;
        _italic.IsChecked = text.Italic;
        ToolTip.SetTip(_bold, Strings.Bold);
        ToolTip.SetTip(_italic, Strings.Italic);
        ToolTip.SetTip(_colour, Strings.TextColour);
        _colour.Themed(Border.BorderBrushProperty, "ButtonBorderBrush");
        PaintColour();
        _colour.Click += async (_, _) =>
        {
            // A null answer keeps the current colour. The palette is asked afresh on every click.
            if (await new ColorPickerWindow(_colourHex, _palette()).ShowDialog<string?>(this) is { } picked)
            {
                _colourHex = picked;
                PaintColour();
            }
        };

        var ok = Ui.Button(Strings.OK, true, 34);
        ok.IsDefault = true;
        ok.MinWidth = 80;
        ok.Click += (_, _) => Apply();
        var cancel = Ui.Button(Strings.Cancel, false, 34);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close(false);

        Content = new StackPanel
        {
            Margin = new Thickness(22, 18), Spacing = 4,
            Children =
            {
                Ui.Heading(Strings.CoverText),
                Ui.Field(Strings.TextCaption, _content),
                Ui.Field(Strings.Font, _font),
                Ui.Field(Strings.SizePt, _size),
                Ui.Field(Strings.Style, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { _bold, _italic, _colour } }),
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
                    Margin = new Thickness(0, 12, 0, 0), Children = { cancel, ok },
                },
            },
        };
        // Selecting everything on opening lets typing replace the whole text at once.
        Opened += (_, _) => { _content.Focus(); _content.SelectAll(); };
    }

    /// <summary>
    /// An unreadable hex shows white here, but the hex itself is kept and written back unchanged.
    /// </summary>
    private void PaintColour() =>
        _colour.Background = ColorPickerWindow.Parse(_colourHex) is { } c ? new SolidColorBrush(c) : Brushes.White;

    /// <summary>Writes the fields into the text; an emptied size keeps the text's own.</summary>
    private void Apply()
    {
        // Nothing reaches the text before OK, so Cancel leaves it untouched. A null box gives an
        // empty text.
        _text.Text = _content.Text ?? "";
        // With no font selected, the text keeps its family.
        if (_font.SelectedItem is string family) _text.FontFamily = family;
        _text.FontSizePt = (double)(_size.Value ?? (decimal)_text.FontSizePt);
        // A toggle in its undetermined state counts as off.
        _text.Bold = _bold.IsChecked == true;
        _text.Italic = _italic.IsChecked == true;
        _text.ColorHex = _colourHex;
        Close(true);
    }
}
