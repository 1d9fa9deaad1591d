/*
 * Builds a message window with a title, a message and an optional vector picture, and closes it
 * with a result that depends on how it was created. The static entry points each make an instance:
 * Show expects no result; Confirm and CreateConfirm set the confirm flag, so the buttons close
 * with true or false; Choose sets the choice flag, so its three buttons close with a Choice value.
 * The flags are set in object initializers right after construction and before the window is
 * shown, so the click handlers read them already set. The picture is a fixed 190×116 Canvas of
 * shapes placed with At, picked by BuildIllustration from the illustration kind.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Dialoghi informativi: ogni caso ha un'illustrazione dedicata che spiega
/// a colpo d'occhio il problema, con titolo + messaggio che spiegano e
/// suggeriscono la correzione. Possono anche chiedere conferma o una scelta.
/// </summary>
public partial class InfoDialog : Window
{
    /// <summary>
    /// Result of Choose. Cancel is returned both by the cancel button and when the window closes
    /// without any button, through the null fallback in Choose.
    /// </summary>
    public enum Choice
    {
        /// <summary>Annullamento con la X.</summary>
        Cancel,
        Primary,
        Secondary,
    }

    /// <summary>
    /// Makes OK close with true and Cancel with false, for Confirm's ShowDialog&lt;bool&gt;.
    /// </summary>
    private bool _confirmMode;
    /// <summary>
    /// Checked before the confirm flag in Ok_Click and Cancel_Click, so if both were set the Choice
    /// results would win.
    /// </summary>
    private bool _choiceMode;

    /// <summary>
    /// Delegates with an empty title and message and no illustration, so the picture host ends up
    /// hidden.
    /// </summary>
    public InfoDialog() : this("", "", InfoIllustration.None) { }

    public InfoDialog(string title, string message, InfoIllustration kind)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        // BuildIllustration returns null for None and for any kind it does not map, and the host
        // is then hidden rather than left empty.
        var art = BuildIllustration(kind);
        if (art is null)
            IllustrationHost.IsVisible = false;
        else
            IllustrationHost.Child = art;
    }

    /// <summary>Apre il dialogo modale.</summary>
    public static Task Show(Window owner, string title, string message, InfoIllustration kind = InfoIllustration.None)
        => new InfoDialog(title, message, kind).ShowDialog(owner);

    /// <summary>Conferma: pulsante rosso se l'azione è pericolosa, verde
    /// altrimenti.</summary>
    public static Task<bool> Confirm(Window owner, string title, string message,
        InfoIllustration kind, string? confirmText = null, string? cancelText = null,
        bool danger = true)
        => CreateConfirm(title, message, kind, confirmText, cancelText, danger).ShowDialog<bool>(owner);

    /// <summary>Dialogo non modale, mostrabile con Show() per poterlo chiudere da
    /// codice se la condizione nel frattempo cambia.</summary>
    public static InfoDialog CreateConfirm(string title, string message,
        InfoIllustration kind, string? confirmText = null, string? cancelText = null,
        bool danger = true)
    {
        // The private flag can be set here because the factory is inside the class; it must be set
        // before the dialog is shown, since the click handlers read it at close time.
        var dialog = new InfoDialog(title, message, kind) { _confirmMode = true };
        // The default label is the Delete text, matching the default danger = true, so callers
        // confirming a non-destructive action should pass their own confirmText.
        dialog.OkButton.Content = confirmText ?? TalbeLor.Desktop.Texts.Strings.Delete;
        // Danger uses a red background with white text; otherwise a pale green background with
        // near-black text.
        dialog.OkButton.Background = danger ? Brush(229, 83, 75) : Brush(142, 230, 210);
        dialog.OkButton.Foreground = danger ? Brush(255, 255, 255) : Brush(7, 20, 19);
        dialog.CancelButton.Content = cancelText ?? TalbeLor.Desktop.Texts.Strings.Cancel;
        // Only the confirm and choice factories make the Cancel button visible here; Show leaves
        // it as the markup defines it.
        dialog.CancelButton.IsVisible = true;
        return dialog;
    }

    /// <summary>
    /// Choice mode gives Primary, confirm mode gives true, and plain Show gives null, which just
    /// ends its Task. The cast to object lets the conditional mix a bool with null.
    /// </summary>
    private void Ok_Click(object? sender, RoutedEventArgs e)
        => Close(_choiceMode ? Choice.Primary : _confirmMode ? (object)true : null);

    /// <summary>
    /// In confirm mode false reaches Confirm's ShowDialog&lt;bool&gt;; in choice mode Cancel
    /// reaches Choose.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e)
        => Close(_choiceMode ? Choice.Cancel : (object)false);

    /// <summary>
    /// Only wired to a visible button in Choose, which is the only factory that shows MiddleButton.
    /// </summary>
    private void Middle_Click(object? sender, RoutedEventArgs e) => Close(Choice.Secondary);

    /// <summary>Dialogo con tre risposte.</summary>
    public static async Task<Choice> Choose(Window owner, string title, string message,
        string primary, string secondary, string? cancel = null)
    {
        var dialog = new InfoDialog(title, message, InfoIllustration.None) { _choiceMode = true };
        dialog.OkButton.Content = primary;
        dialog.MiddleButton.Content = secondary;
        dialog.MiddleButton.IsVisible = true;
        dialog.CancelButton.Content = cancel ?? TalbeLor.Desktop.Texts.Strings.Cancel;
        dialog.CancelButton.IsVisible = true;
        // The dialog is awaited as Choice? so a close with no result, such as the window's X,
        // gives null and is turned into Choice.Cancel.
        return await dialog.ShowDialog<Choice?>(owner) ?? Choice.Cancel;
    }

    // =============================================================
    //  ILLUSTRAZIONI — motivi astratti nello stile dell'app
    // =============================================================
    private static Control? BuildIllustration(InfoIllustration kind) => kind switch
    {
        InfoIllustration.OrientationMismatch => BuildOrientationArt(),
        InfoIllustration.NoPhotosSelected => BuildNoPhotosArt(),
        InfoIllustration.TooManyPhotosForPrint => BuildTooManyPhotosArt(),
        InfoIllustration.DeleteSpread => BuildDeleteSpreadArt(),
        InfoIllustration.ChronologyExperimental => BuildChronologyArt(),
        _ => null,
    };

    /// <summary>
    /// Takes the channels as r, g, b with alpha last and opaque by default, then reorders them for
    /// Color.FromArgb. Each call creates a new brush.
    /// </summary>
    private static SolidColorBrush Brush(byte r, byte g, byte b, byte a = 255)
        => new(Color.FromArgb(a, r, g, b));

    /// <summary>
    /// Sets the Canvas position attached properties and returns the same control, so shapes can be
    /// positioned inline in Children.Add while keeping their concrete type.
    /// </summary>
    private static T At<T>(T control, double left, double top) where T : Control
    {
        Canvas.SetLeft(control, left);
        Canvas.SetTop(control, top);
        return control;
    }

    private static Control BuildChronologyArt()
    {
        // Every illustration uses this same 190×116 canvas, so the dialog layout stays the same
        // whatever the kind.
        var canvas = new Canvas { Width = 190, Height = 116 };
        canvas.Children.Add(new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Avalonia.Point(14, 60), EndPoint = new Avalonia.Point(176, 60),
            Stroke = Brush(74, 83, 98), StrokeThickness = 2,
            StrokeDashArray = [1, 3], StrokeLineCap = PenLineCap.Round,
        });
        // Three groups of four 7-pixel dots, 8 apart, centred on the dotted line at y 60. Group 0
        // spans 18–49, group 1 84–115 and group 2 146–177, which leaves the gaps 49–84 and 115–146
        // for the arcs.
        double[] x = [18, 84, 146];
        var colors = new[] { Brush(244, 200, 75), Brush(143, 195, 240), Brush(224, 138, 194) };
        for (var row = 0; row < 3; row++)
            for (var col = 0; col < 4; col++)
                canvas.Children.Add(At(new Avalonia.Controls.Shapes.Ellipse
                {
                    Width = 7, Height = 7, Fill = colors[row],
                }, x[row] + col * 8, 56.5));
        // Each arc runs from cx−12 to cx+12 at y 44 with its control point at cx, 36, so it
        // bridges one gap above the line. For cx 66 it spans 54–78, inside the first gap.
        // Invariant formatting keeps the dot decimal separator that the path syntax needs under a
        // comma-decimal culture.
        foreach (var cx in new double[] { 66, 128 })
        {
            canvas.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Stroke = Brush(229, 57, 53), StrokeThickness = 1.6,
                Data = Geometry.Parse(System.FormattableString.Invariant(
                    $"M {cx - 12},44 Q {cx},36 {cx + 12},44")),
            });
        }
        // Width is set to the canvas width so that the centred alignment centres the caption
        // across the whole picture, below the line.
        canvas.Children.Add(At(new TextBlock
        {
            Text = TalbeLor.Desktop.Texts.Strings.PhaseGapPhaseGapPhase,
            Foreground = Brush(156, 163, 175), FontSize = 10,
            Width = canvas.Width, TextAlignment = Avalonia.Media.TextAlignment.Center,
        }, 0, 84));
        return canvas;
    }

    private static Control BuildDeleteSpreadArt()
    {
        // The open spread covers x 20–170 and y 16–98.
        var canvas = new Canvas { Width = 190, Height = 116 };
        canvas.Children.Add(At(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 150, Height = 82, RadiusX = 5, RadiusY = 5,
            Fill = Brush(243, 240, 232), Stroke = Brush(186, 178, 162), StrokeThickness = 1,
        }, 20, 16));
        // The 2-pixel fold starts at x 95, near the middle of the spread.
        canvas.Children.Add(At(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 2, Height = 82, Fill = Brush(214, 207, 193),
        }, 95, 16));
        // Foto segnaposto: tre sulla pagina sinistra, una sulla destra.
        var photos = new List<(double X, double Y, double W, double H)>
        {
            (30, 26, 56, 28),
            (30, 60, 26, 28), (60, 60, 26, 28),
            (104, 26, 56, 62),
        };
        // Each placeholder gets a mountain triangle. Its base corners are inset 3 pixels from the
        // bottom corners and its apex is centred at 42% of the height. For (30, 26, 56, 28) the
        // points are (33, 51), (58, 37.76) and (83, 51). Polygons are not placed with At, so their
        // points are absolute canvas coordinates.
        foreach (var (fx, fy, w, h) in photos)
        {
            canvas.Children.Add(At(new Avalonia.Controls.Shapes.Rectangle
            {
                Width = w, Height = h, RadiusX = 2, RadiusY = 2, Fill = Brush(143, 195, 240),
            }, fx, fy));
            canvas.Children.Add(new Avalonia.Controls.Shapes.Polygon
            {
                Fill = Brush(79, 151, 107),
                Points = new List<Avalonia.Point>
                {
                    new(fx + 3, fy + h - 3), new(fx + w / 2, fy + h * 0.42),
                    new(fx + w - 3, fy + h - 3),
                },
            });
        }
        // Cestino rosso.
        canvas.Children.Add(At(new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 42, Height = 42, Fill = Brush(229, 57, 53),
            Stroke = Brush(25, 29, 36), StrokeThickness = 2,
        }, 124, 60));
        // The 42-pixel circle placed at (124, 60) has its centre at (145, 81), and the bin parts
        // below are drawn around that centre.
        const double cx = 145, cy = 81;
        // Lid, 18 wide and centred on cx, starting 8 above the centre.
        canvas.Children.Add(At(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 18, Height = 3, RadiusX = 1.5, RadiusY = 1.5, Fill = Brush(255, 255, 255),
        }, cx - 9, cy - 8));
        // Handle, 8 wide and centred, sitting just above the lid.
        canvas.Children.Add(At(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 8, Height = 2.5, RadiusX = 1, RadiusY = 1, Fill = Brush(255, 255, 255),
        }, cx - 4, cy - 11));
        // Body is a trapezoid 14 wide at the top and 11 at the bottom.
        canvas.Children.Add(new Avalonia.Controls.Shapes.Polygon
        {
            Fill = Brush(255, 255, 255),
            Points = new List<Avalonia.Point>
            {
                new(cx - 7, cy - 4), new(cx + 7, cy - 4),
                new(cx + 5.5, cy + 11), new(cx - 5.5, cy + 11),
            },
        });
        // The slots start at offsets −2.5, 0 and 2.5 and end at 80% of those offsets, so they
        // taper like the body's sides.
        foreach (var dx in new double[] { -2.5, 0, 2.5 })
            canvas.Children.Add(new Avalonia.Controls.Shapes.Line
            {
                StartPoint = new Avalonia.Point(cx + dx, cy - 1),
                EndPoint = new Avalonia.Point(cx + dx * 0.8, cy + 8),
                Stroke = Brush(229, 57, 53), StrokeThickness = 1.3,
            });
        return canvas;
    }

    private static Control BuildOrientationArt()
    {
        // In the layers below, each shape added later draws over the earlier ones: landscape, sun,
        // hills, masks, and then the frame on top.
        var canvas = new Canvas { Width = 190, Height = 116 };
        // Foto verticale, centrata, su un paesaggio orizzontale.
        double photoW = 66, photoH = 96;
        // Centring: photoX = (190 − 66) / 2 = 62, photoY = (116 − 96) / 2 = 10, so the photo sticks
        // out of the 64-high landscape above and below.
        double photoX = (canvas.Width - photoW) / 2, photoY = (canvas.Height - photoH) / 2;
        // The landscape spans x 18–172 and y 26–90. Its gradient runs vertically from a deeper
        // blue at the top to a pale blue at the bottom.
        canvas.Children.Add(At(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 154, Height = 64, RadiusX = 5, RadiusY = 5,
            Fill = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromRgb(143, 195, 240), 0),
                    new GradientStop(Color.FromRgb(221, 236, 248), 1),
                },
            },
        }, 18, 26));
        // The sun sits in the upper-left part of the landscape.
        canvas.Children.Add(At(new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 16, Height = 16, Fill = Brush(255, 215, 94),
        }, 40, 38));
        // Both hills have their base on y 90, the bottom edge of the landscape.
        canvas.Children.Add(new Avalonia.Controls.Shapes.Polygon
        {
            Fill = Brush(92, 176, 122),
            Points = new List<Avalonia.Point> { new(18, 90), new(70, 56), new(114, 90) },
        });
        canvas.Children.Add(new Avalonia.Controls.Shapes.Polygon
        {
            Fill = Brush(73, 151, 102),
            Points = new List<Avalonia.Point> { new(78, 90), new(130, 52), new(172, 90) },
        });
        // Mascheratura attorno alla foto.
        canvas.Children.Add(At(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = Math.Max(0, photoX - 18), Height = 64, Fill = Brush(16, 18, 22, 158),
        }, 18, 26));
        // The right mask runs from the photo's right edge (128) to the landscape's right edge
        // (172), so it is 44 wide. Like the left mask, it is clamped to zero if the photo were
        // wider than the landscape.
        canvas.Children.Add(At(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = Math.Max(0, 172 - (photoX + photoW)), Height = 64, Fill = Brush(16, 18, 22, 158),
        }, photoX + photoW, 26));
        // The dashed red frame has no fill, so the unmasked strip of landscape shows through it.
        // It is taller than the landscape, covering y 10–106.
        canvas.Children.Add(At(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = photoW, Height = photoH, RadiusX = 4, RadiusY = 4,
            Stroke = Brush(229, 57, 53), StrokeThickness = 2.5,
            StrokeDashArray = [3, 2.2],
        }, photoX, photoY));
        return canvas;
    }

    private static Control BuildNoPhotosArt()
    {
        // Four 32-wide thumbnails at 46-pixel steps, each with a grey mountain triangle in its
        // lower part.
        var canvas = new Canvas { Width = 190, Height = 116 };
        // Miniature di foto non selezionate.
        double[] xs = [10, 56, 102, 148];
        foreach (var x in xs)
        {
            // These are dark tones, so the thumbnails read as unselected.
            canvas.Children.Add(At(new Avalonia.Controls.Shapes.Rectangle
            {
                Width = 32, Height = 40, RadiusX = 3, RadiusY = 3,
                Fill = Brush(42, 48, 59), Stroke = Brush(58, 67, 82), StrokeThickness = 1,
            }, x, 40));
            // The apex at x+16 is centred on the 32-wide thumbnail; the base is inset 4 on each
            // side at y 74.
            canvas.Children.Add(new Avalonia.Controls.Shapes.Polygon
            {
                Fill = Brush(87, 96, 110),
                Points = new List<Avalonia.Point>
                {
                    new(x + 4, 74), new(x + 16, 54), new(x + 32 - 4, 74),
                },
            });
        }
        // Riquadro di selezione tratteggiato, con contatore a zero.
        canvas.Children.Add(At(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 92, Height = 60, RadiusX = 5, RadiusY = 5,
            Stroke = Brush(242, 194, 62), StrokeThickness = 2,
            StrokeDashArray = [3, 2],
        }, 30, 12));
        // A 22-pixel circle with corner radius 11, placed so that it overlaps the top-right corner
        // (122, 12) of the selection box. The "0" is a literal count.
        canvas.Children.Add(At(new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
            Background = Brush(242, 194, 62),
            Child = new TextBlock
            {
                Text = "0", Foreground = Brush(42, 32, 0), FontWeight = FontWeight.Bold, FontSize = 12,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            },
        }, 110, 2));
        return canvas;
    }

    private static Control BuildTooManyPhotosArt()
    {
        // The page covers x 18–172 and y 22–100, with the fold at x 94.
        var canvas = new Canvas { Width = 190, Height = 116 };
        // Pagina con minutissimi segnaposto.
        canvas.Children.Add(At(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 154, Height = 78, RadiusX = 4, RadiusY = 4,
            Fill = Brush(243, 240, 232), Stroke = Brush(186, 178, 162), StrokeThickness = 1,
        }, 18, 22));
        canvas.Children.Add(At(new Avalonia.Controls.Shapes.Rectangle
        {
            Width = 2, Height = 78, Fill = Brush(214, 207, 193),
        }, 94, 22));
        // A 5×7 grid gives 35 placeholders, 20 apart horizontally and 13 vertically. Columns from
        // the fifth onward shift 4 more to the right, so column 4 starts at 110 instead of 106.
        for (var row = 0; row < 5; row++)
            for (var col = 0; col < 7; col++)
                canvas.Children.Add(At(new Avalonia.Controls.Shapes.Rectangle
                {
                    Width = 17, Height = 10, RadiusX = 1.5, RadiusY = 1.5,
                    Fill = Brush(111, 120, 134), Opacity = 0.75,
                }, 26 + col * 20 + (col >= 4 ? 4 : 0), 30 + row * 13));
        // Etichetta del limite in alto, linea rossa sotto la pagina.
        canvas.Children.Add(At(new Border
        {
            Width = 64, Height = 30, CornerRadius = new CornerRadius(15),
            Background = Brush(242, 194, 62), BorderBrush = Brush(42, 32, 0), BorderThickness = new Avalonia.Thickness(1),
            Child = new TextBlock
            {
                Text = TalbeLor.Desktop.Texts.Strings.Max25, Foreground = Brush(42, 32, 0), FontWeight = FontWeight.Bold, FontSize = 13,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            },
        }, 63, 6));
        // The red line lies on y 100, the bottom edge of the page (22 + 78).
        canvas.Children.Add(new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Avalonia.Point(40, 100), EndPoint = new Avalonia.Point(150, 100),
            Stroke = Brush(229, 57, 53), StrokeThickness = 3, StrokeLineCap = PenLineCap.Round,
        });
        return canvas;
    }
}
