/*
 * A panel for inspecting and editing a single text item on a spread. The constructor builds the
 * controls and wires each one two ways: control events write the value into the item through Edit
 * or Act, and a loader registered in _loaders copies the item's value back into the control. Show
 * binds the panel to an editor, a spread and an optional item, then reloads the controls. The
 * delete button asks the editor to remove the current item from the stored spread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Texts;
using TalbeLor.Editor;
using SkiaSharp;

namespace TalbeLor.Desktop.Views;

/// <summary>Editing a text item.</summary>
public sealed class TextInspector : InspectorPanel<TextItem>
{
    private readonly TextBox _content;
    private readonly ComboBox _font;
    private Spread? _spread;

    public TextInspector()
    {
        _content = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, MaxHeight = 140 };
        _font = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MaxDropDownHeight = 360,
            ItemsSource = Fonts()
        };

        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(new TextBlock { Text = Strings.Text, Classes = { "section" }, FontSize = 15 });

        var section = Section(stack, Strings.TextCaption);
        section.Children.Add(_content);
        // A null box text is stored as an empty string, so the item's Text never receives null
        // from here.
        _content.TextChanged += (_, _) => Edit(t => t.Text = _content.Text ?? "");
        // The text is written back only when it differs, so reloading does not replace the text
        // the user is typing.
        _loaders.Add(t => { if (_content.Text != t.Text) _content.Text = t.Text; });

        section.Children.Add(Label(Strings.Font));
        _font.SelectionChanged += (_, _) =>
        {
            // A null selection fails this pattern and produces no edit, for example when the
            // loader below finds no matching family.
            if (_font.SelectedItem is string family)
                Act(t => t.FontFamily = family);
        };
        // The item's family is matched case-insensitively against the cached list. A family that
        // is not installed gives null and clears the selection.
        _loaders.Add(t => _font.SelectedItem = Fonts().FirstOrDefault(
            f => string.Equals(f, t.FontFamily, StringComparison.OrdinalIgnoreCase)));
        section.Children.Add(_font);

        var bold = new ToggleButton { Content = Strings.B, FontWeight = FontWeight.Bold, Width = 34, Height = 30 };
        var italic = new ToggleButton { Content = Strings.I, FontStyle = FontStyle.Italic, Width = 34, Height = 30 };
        ToolTip.SetTip(bold, Strings.Bold);
        ToolTip.SetTip(italic, Strings.Italic);
        // IsChecked is a nullable bool, and comparing it to true treats both null and false as not
        // bold or not italic.
        bold.IsCheckedChanged += (_, _) => Act(t => t.Bold = bold.IsChecked == true);
        italic.IsCheckedChanged += (_, _) => Act(t => t.Italic = italic.IsChecked == true);
        _loaders.Add(t => { bold.IsChecked = t.Bold; italic.IsChecked = t.Italic; });

        var colorButton = ColorButton(t => t.ColorHex, (t, hex) => t.ColorHex = hex, Strings.TextColour);

        section.Children.Add(new DockPanel
        {
            Margin = new Thickness(0, 6, 0, 0),
            Children =
            {
                Docked(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Children = { bold, italic, colorButton }
                }, Dock.Right),
                Label(Strings.Style)
            }
        });
        // The point size is limited to the range 6 to 200.
        section.Children.Add(SliderRow(Strings.SizePt, 6, 200, "", 0,
            t => t.FontSizePt, (t, v) => t.FontSizePt = v));
        section.Children.Add(SliderRow(Strings.Scale, 0.2, 5, "×", 2,
            t => t.Scale, (t, v) => t.Scale = v, Strings.GrowsOrShrinksTheTextWithoutChangingItsPoint));
        section.Children.Add(SliderRow(Strings.OutlinePt, 0, 10, "", 1,
            t => t.BorderPt, (t, v) => t.BorderPt = v, Strings.ALineAroundTheLetters,
            ColorButton(t => t.BorderColorHex, (t, hex) => t.BorderColorHex = hex, Strings.OutlineColour)));

        var delete = new Button { Classes = { "bar" }, Content = Strings.DeleteText, Height = 32, Margin = new Thickness(0, 14, 0, 0) };
        delete.Click += (_, _) =>
        {
            // Commit runs before the deletion. The events are raised only when an editor, a spread
            // and a primary item are all present and DeleteText reports success.
            Commit();
            if (_editor is not null && _spread is not null && Primary is { } t && _editor.DeleteText(_spread, t))
            {
                RaiseChanged();
                RaiseCommitted();
            }
        };
        stack.Children.Add(delete);
        stack.Children.Add(new TextBlock
        {
            Classes = { "muted" },
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Text = Strings.DragTheTextOnTheCollageToMoveItDoubleClickIt
        });

        Content = Host(stack);
    }

    /// <summary>
    /// A static cache shared by every instance. It is filled on the first call to Fonts and never
    /// rebuilt.
    /// </summary>
    private static List<string>? _fonts;

    /// <summary>Every family the renderer could actually use. Cached.</summary>
    private static List<string> Fonts() => _fonts ??= SKFontManager.Default.GetFontFamilies()
        .Where(f => !string.IsNullOrWhiteSpace(f) && !f.StartsWith('.'))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
        .ToList();

    public void Show(AlbumEditor editor, Spread spread, TextItem? text)
    {
        // Commit runs before the fields are replaced, so it still acts on the previous editor,
        // spread and item. A null text leaves Items empty.
        Commit();
        _editor = editor;
        _spread = spread;
        Items = text is not null ? [text] : [];
        ReloadValues();
    }
}
