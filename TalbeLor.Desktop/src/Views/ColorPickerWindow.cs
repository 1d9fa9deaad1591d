using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// The colour chooser behind every colour field: the colour as HTML hex, as hue and saturation
/// and as red, green and blue, a row of basic colours, a row of the colours already on the
/// collage, and "Pick from screen". ShowDialog answers "#RRGGBB", or null when cancelled.
/// </summary>
public sealed class ColorPickerWindow : Window
{
    private static readonly string[] BasicColours =
    [
        "#000000", "#404040", "#808080", "#C0C0C0", "#FFFFFF", "#800000", "#FF0000", "#FF8000",
        "#FFFF00", "#008000", "#00FF00", "#008080", "#00FFFF", "#000080", "#0000FF", "#FF00FF",
    ];

    private readonly Border _preview = new() { Height = 44, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1) };
    private readonly TextBox _hex = Ui.Box();
    private readonly Slider _hue = new() { Minimum = 0, Maximum = 360 };
    private readonly Slider _sat = new() { Minimum = 0, Maximum = 100 };
    private readonly Slider _red = new() { Minimum = 0, Maximum = 255 };
    private readonly Slider _green = new() { Minimum = 0, Maximum = 255 };
    private readonly Slider _blue = new() { Minimum = 0, Maximum = 255 };
    private readonly TextBlock _hint = Ui.Muted("", 11.5);
    private Color _colour;
    private double _value;
    private bool _loading;
    private ScreenEyedropper? _dropper;
    private Task<string?> _picking = Task.FromResult<string?>(null);

    public ColorPickerWindow(string hex, IReadOnlyList<string>? palette = null)
    {
        Ui.Dress(this, Strings.ChooseAColour, 380);
        CanResize = false;
        _preview.Themed(Border.BorderBrushProperty, "ButtonBorderBrush");

        _hex.TextChanged += (_, _) =>
        {
            if (!_loading && Parse(_hex.Text) is { } typed) Show(typed, _hex);
        };
        _hex.LostFocus += (_, _) => _hex.Text = Hex(_colour);
        foreach (var slider in new[] { _hue, _sat })
            slider.PropertyChanged += (_, e) =>
            {
                if (e.Property != RangeBase.ValueProperty || _loading) return;
                // Hue and saturation keep the colour's brightness.
                Show(FromHsv(_hue.Value, _sat.Value / 100, _value), slider);
            };
        foreach (var slider in new[] { _red, _green, _blue })
            slider.PropertyChanged += (_, e) =>
            {
                if (e.Property != RangeBase.ValueProperty || _loading) return;
                Show(Color.FromRgb((byte)Math.Round(_red.Value), (byte)Math.Round(_green.Value), (byte)Math.Round(_blue.Value)), slider);
            };

        var pick = Ui.Button(Strings.PickFromScreen, false, 30);
        ToolTip.SetTip(pick, Strings.TakeAColourFromAnywhereOnTheScreen);
        pick.Click += (_, _) => StartEyedropper();
        var ok = Ui.Button(Strings.OK, true, 34);
        ok.IsDefault = true;
        ok.MinWidth = 80;
        ok.Click += (_, _) =>
        {
            ResultHex = Hex(_colour);
            Close(ResultHex);
        };
        var cancel = Ui.Button(Strings.Cancel, false, 34);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close(null);

        var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 16), Spacing = 6 };
        panel.Children.Add(_preview);
        panel.Children.Add(Row(Strings.HTML, _hex));
        panel.Children.Add(Row(Strings.Hue, _hue));
        panel.Children.Add(Row(Strings.Sat, _sat));
        panel.Children.Add(Row(Strings.Red, _red));
        panel.Children.Add(Row(Strings.Green, _green));
        panel.Children.Add(Row(Strings.Blue, _blue));
        panel.Children.Add(Ui.Caption(Strings.BasicColours));
        panel.Children.Add(Swatches(BasicColours));
        if (palette is { Count: > 0 })
        {
            panel.Children.Add(Ui.Caption(Strings.FromThisCollage));
            panel.Children.Add(Swatches(palette));
        }
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0), Children = { pick } });
        panel.Children.Add(_hint);
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0), Children = { cancel, ok },
        });
        Content = panel;

        // A colour that does not parse starts from white.
        Show(Parse(hex) ?? Colors.White, null);
        Closed += (_, _) => _dropper?.Close();
    }

    /// <summary>The colour the window was closed with by OK; null until then.</summary>
    public string? ResultHex { get; private set; }

    /// <summary>"#RGB", "#RRGGBB" or "#AARRGGBB", with or without the '#'; null for anything else.</summary>
    public static Color? Parse(string? hex)
    {
        var text = hex?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        if (text[0] != '#') text = "#" + text;
        return text.Length is 4 or 7 or 9 && text.Skip(1).All(Uri.IsHexDigit) && Color.TryParse(text, out var colour)
            ? colour : null;
    }

    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    private static Control Row(string label, Control input)
    {
        var caption = new TextBlock { Text = label, FontSize = 12, Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center };
        input.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(input, 1);
        return new Grid { ColumnDefinitions = new ColumnDefinitions("60,*"), Children = { caption, input } };
    }

    private WrapPanel Swatches(IEnumerable<string> colours)
    {
        var row = new WrapPanel();
        foreach (var hex in colours)
        {
            if (Parse(hex) is not { } colour) continue;
            var swatch = new Border
            {
                Width = 22, Height = 22, Margin = new Thickness(0, 0, 4, 4), CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(1), Background = new SolidColorBrush(colour),
                Cursor = new Cursor(StandardCursorType.Hand), Tag = Hex(colour),
            };
            swatch.Themed(Border.BorderBrushProperty, "ButtonBorderBrush");
            ToolTip.SetTip(swatch, Hex(colour));
            swatch.PointerPressed += (_, _) => Show(colour, null);
            row.Children.Add(swatch);
        }
        return row;
    }

    /// <summary>Shows a colour in every control but the one it came from.</summary>
    private void Show(Color colour, Control? from)
    {
        _colour = Color.FromRgb(colour.R, colour.G, colour.B);
        _loading = true;
        try
        {
            _preview.Background = new SolidColorBrush(_colour);
            if (from != _hex) _hex.Text = Hex(_colour);
            if (from != _red) _red.Value = _colour.R;
            if (from != _green) _green.Value = _colour.G;
            if (from != _blue) _blue.Value = _colour.B;
            var hsv = _colour.ToHsv();
            // A grey has no hue of its own: the hue slider keeps its place.
            if (from != _hue && hsv.S > 0) _hue.Value = hsv.H;
            if (from != _sat) _sat.Value = hsv.S * 100;
            if (from != _hue && from != _sat) _value = hsv.V;
        }
        finally { _loading = false; }
    }

    private static Color FromHsv(double hue, double saturation, double value) =>
        new HsvColor(1, hue % 360, saturation, value).ToRgb();

    /// <summary>"Pick from screen": the screens freeze, a click takes the colour.</summary>
    private async void StartEyedropper()
    {
        if (BeginPipette(true) is null)
        {
            _hint.Text = Strings.ThisSystemCannotTakeAColourFromTheScreen;
            return;
        }
        if (await _picking is { } hex && Parse(hex) is { } colour) Show(colour, null);
    }

    /// <summary>
    /// Starts a pick from the screen and hands back its session: cancelling the session ends the
    /// pick with no colour. With <paramref name="stills"/> the screens are frozen to be clicked;
    /// without, the magnifier follows the pointer and the keys pick. Null where this system
    /// cannot read its screen.
    /// </summary>
    private CancellationTokenSource? BeginPipette(bool stills)
    {
        if (!ScreenEyedropper.IsAvailable) return null;
        _dropper?.Close();
        var session = new CancellationTokenSource();
        var dropper = new ScreenEyedropper(this, stills, session.Token);
        _dropper = dropper;
        _picking = dropper.Picked;
        _hint.Text = Strings.ThenClickAnywhereAPhotoTheAlbumAnother;
        ColorLoupe.RouteKeys(LoupeKey);
        _ = dropper.Picked.ContinueWith(_ =>
        {
            if (_dropper != dropper) return;
            _dropper = null;
            _hint.Text = "";
            ColorLoupe.RouteKeys(null);
        }, TaskScheduler.FromCurrentSynchronizationContext());
        return session;
    }

    /// <summary>Waits, handling the screen's events meanwhile, until the pick of this session
    /// has ended; its colour, or null.</summary>
    private string? AwaitEyedroppedColor(CancellationTokenSource session)
    {
        if (!_picking.IsCompleted && !session.IsCancellationRequested)
        {
            using var ended = new CancellationTokenSource();
            _picking.ContinueWith(_ => ended.Cancel(), TaskScheduler.Default);
            Dispatcher.UIThread.MainLoop(ended.Token);
        }
        else if (!_picking.IsCompleted) Dispatcher.UIThread.RunJobs();
        return _picking.IsCompletedSuccessfully ? _picking.Result : null;
    }

    /// <summary>The keys while a pick runs: the arrows walk the loupe a pixel (Page Up and Page
    /// Down ten lines), Enter takes the pixel under it, Escape takes none.</summary>
    private bool LoupeKey(Key key)
    {
        if (_dropper is not { } dropper) return false;
        var at = ColorLoupe.Position;
        switch (key)
        {
            case Key.Left: ColorLoupe.MoveTo(at.X - 1, at.Y); return true;
            case Key.Right: ColorLoupe.MoveTo(at.X + 1, at.Y); return true;
            case Key.Up: ColorLoupe.MoveTo(at.X, at.Y - 1); return true;
            case Key.Down: ColorLoupe.MoveTo(at.X, at.Y + 1); return true;
            case Key.PageUp: ColorLoupe.MoveTo(at.X, at.Y - 10); return true;
            case Key.PageDown: ColorLoupe.MoveTo(at.X, at.Y + 10); return true;
            case Key.Enter:
                ColorLoupe.WhenReady().ContinueWith(_ => dropper.Take(), TaskScheduler.FromCurrentSynchronizationContext());
                return true;
            case Key.Escape: dropper.Close(); return true;
            default: return false;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (ColorLoupe.Route(e.Key)) { e.Handled = true; return; }
        base.OnKeyDown(e);
    }
}
