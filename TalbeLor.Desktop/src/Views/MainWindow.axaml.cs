/*
 * Part of the main window that sets up and runs the advanced frame editor on the spread.
 * WireAdvanced applies saved editor settings to Spread, subscribes to its editor events and builds
 * the align menu with small drawn icons. It also lets a held Space key pan the spread.
 * EnterAdvanced and ExitAdvanced flip the _advanced flag and Spread.Advanced together, so the
 * window and the spread agree on the mode; _advanced also makes repeated calls do nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Services.Offers;
using TalbeLor.Services.Art;
using TalbeLor.Services.Updates;
using System.Collections.Generic;
using System.Diagnostics;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow : Window
{
    private const int AutomaticFolderCap = 300;

    private readonly ArtPrefs _artPrefs = ArtPrefs.Default();
    /// <summary>
    /// Counts every successful entry into the advanced editor; EnterAdvanced uses it to show the
    /// usage hint only on the first three entries.
    /// </summary>
    private int _advancedEntries;
    /// <summary>
    /// True while the advanced editor is open; EnterAdvanced and ExitAdvanced return early when it
    /// already has the requested value.
    /// </summary>
    private bool _advanced;
    private DateTime _lastNudgeUtc;
    private bool _showProofNumbers;
    private string _linkedDesign;
    /// <summary>
    /// Compared without regard to case, so two keys that differ only in letter case count as one
    /// entry.
    /// </summary>
    private readonly HashSet<string> _artCart = new(StringComparer.OrdinalIgnoreCase);
    private bool _buyingOpened;
    private bool _timelineShown;
    private bool _albumOut;
    private TalbeLor.Services.Proofing.ProofingStore _proofingStore;
    private ProofingStatusWindow _statusWindow;
    private readonly DispatcherTimer _autoSaveTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private DateTime? _autoSaveDueUtc;
    private DateTime? _lastSavedLocal;
    private bool _confirmingLeave;
    private AlbumSession _session;
    private ThumbnailService _thumbnails;
    private int _index;
    private System.Nullable<TalbeLor.Services.Proofing.ProofStage> _liveStage;
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private const double DockedMaxThumbnail = 168;
    private const double SplitMaxThumbnail = 360;
    private int _searchGeneration;
    private readonly DispatcherTimer _sizeSave = new() { Interval = TimeSpan.FromMilliseconds(600) };
    private readonly UpdateService _updates = new();
    private readonly CollagePreviews _previews = new();

    private bool _pointerHeld;
    private const string TutorialsUrl = "https://tutorials.example/album-design";
    private MenuFlyout _shownMenu;
    private Window _galleryWindow;
    private GridLength _galleryRowHeight;
    private bool _reloading;
    private bool _altUsedAsModifier;
    private bool _altHeld;
    private readonly OfferService _offers = new();
    private TalbeLor.Services.Offers.Offer _offer;
    private readonly Dictionary<string, Bitmap> _thumbnailCache = new();
    private bool _offerDismissed;
    private DispatcherTimer _offerTick;
    private DispatcherTimer _offerRecheck;
    private readonly MenuFlyout _addMenu = new();
    private TextBox _inlineEditor;
    private bool _syncingColumns;
    private const double DefaultWidth = 1440;
    private string _lastSingleView;
    private int _neighbourRequest;
    private const double DefaultHeight = 900;
    private PixelPoint? _normalPosition;
    private Size? _normalSize;
    private string _view;

    private void WireAdvanced()
    {
        // Saved settings are copied onto the spread before any editor event is wired.
        Spread.SnapToGrid = SettingsStore.Current.SnapToGrid;
        Spread.ShowGuides = SettingsStore.Current.ShowGuides;
        // The preview quality setting is turned into the width the spread uses when decoding
        // photos.
        Spread.PhotoDecodeWidth = PreviewQualityOf(SettingsStore.Current.PreviewQuality);
        PaintToggles();
        // The box the spread passes becomes the only selected frame once the editor opens.
        Spread.AdvancedRequested += box => EnterAdvanced(box);
        Spread.AdvancedExitRequested += ExitAdvanced;
        Spread.FramesEdited += AfterFrameEdit;
        Spread.FrameMenuRequested += ShowFrameMenu;
        WireSidePanel();
        // The zoom factor is shown as a rounded percentage, e.g. 1.25 becomes "125%".
        Spread.ZoomChanged += zoom => ZoomText.Text = $"{zoom * 100:0}%";

        // Holding Space pans the spread while the advanced editor is open.
        AddHandler(KeyDownEvent, (object _, KeyEventArgs e) =>
        {
            // Tunnel routing lets the window see the key before the focused control. Spaces typed
            // into a TextBox are left alone, and marking the event handled stops Space from also
            // reaching the focused control.
            if (_advanced && e.Key == Key.Space && e.Source is not TextBox)
            {
                Spread.HoldSpace(true);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, (object _, KeyEventArgs e) =>
        {
            // Release is not tied to _advanced, so a pan still ends if the mode changed while
            // Space was down. Checking SpaceHeld keeps ordinary Space releases from being
            // swallowed.
            if (e.Key == Key.Space && Spread.SpaceHeld)
            {
                Spread.HoldSpace(false);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // A window that loses focus gets no key-up, so the pan is ended here instead.
        Deactivated += (_, _) => Spread.HoldSpace(false);

        // Adds one entry to _alignMenu with its caption, icon and click action.
        void Item(string header, Action action, Control icon)
        {
            var item = new MenuItem { Header = header, Icon = icon };
            item.Click += (_, _) => action();
            _alignMenu.Items.Add(item);
        }

        AlignButton.Flyout = _alignMenu;
        Item(Strings.AlignLeft, () => AlignSelected(FrameAlignment.AlignMode.Left), AlignIcon(FrameAlignment.AlignMode.Left));
        Item(Strings.AlignCentresHorizontally, () => AlignSelected(FrameAlignment.AlignMode.HorizontalCentre), AlignIcon(FrameAlignment.AlignMode.HorizontalCentre));
        Item(Strings.AlignRight, () => AlignSelected(FrameAlignment.AlignMode.Right), AlignIcon(FrameAlignment.AlignMode.Right));
        // Separators split the menu into horizontal alignment, vertical alignment and distribution
        // groups.
        _alignMenu.Items.Add(new Separator());
        Item(Strings.AlignTop, () => AlignSelected(FrameAlignment.AlignMode.Top), AlignIcon(FrameAlignment.AlignMode.Top));
        Item(Strings.AlignCentresVertically, () => AlignSelected(FrameAlignment.AlignMode.VerticalCentre), AlignIcon(FrameAlignment.AlignMode.VerticalCentre));
        Item(Strings.AlignBottom, () => AlignSelected(FrameAlignment.AlignMode.Bottom), AlignIcon(FrameAlignment.AlignMode.Bottom));
        _alignMenu.Items.Add(new Separator());
        // The true argument means spacing along the horizontal axis, matching the side-by-side
        // icon.
        Item(Strings.DistributeHorizontally, () => DistributeSelected(true), DistributeIcon(true));
        Item(Strings.DistributeVertically, () => DistributeSelected(false), DistributeIcon(false));
    }

    /// <summary>A small drawing of the alignment: a rule for the edge or centre line, and two bars set against it.</summary>
    private static Control AlignIcon(FrameAlignment.AlignMode mode)
    {
        // Every icon is drawn on an 18 by 14 canvas; each case below places one thin rule and two
        // bars set against it.
        var canvas = new Canvas { Width = 18, Height = 14 };

        void Bar(double x, double y, double w, double h, IBrush brush)
        {
            // Each bar is a slightly rounded rectangle placed by its top-left corner on the
            // canvas.
            var bar = new Rectangle { Width = w, Height = h, Fill = brush, RadiusX = 0.5, RadiusY = 0.5 };
            Canvas.SetLeft(bar, x);
            Canvas.SetTop(bar, y);
            canvas.Children.Add(bar);
        }

        switch (mode)
        {
            case FrameAlignment.AlignMode.Left:
                // The rule runs down the left edge at x 0, and both bars start at x 3, just past
                // it.
                Bar(0, 0, 1.5, 14, AlignRuleBrush);
                Bar(3, 2, 13, 4, AlignBarBrush);
                Bar(3, 8, 8, 4, AlignBarBrush);
                break;
            case FrameAlignment.AlignMode.HorizontalCentre:
                // Rule and bars share the centre line x 9: 8.25 + 1.5/2, 2.5 + 13/2 and 5 + 8/2.
                Bar(8.25, 0, 1.5, 14, AlignRuleBrush);
                Bar(2.5, 2, 13, 4, AlignBarBrush);
                Bar(5, 8, 8, 4, AlignBarBrush);
                break;
            case FrameAlignment.AlignMode.Right:
                // The rule fills x 16.5 to 18, and both bars end at x 15 (2 + 13 and 7 + 8).
                Bar(16.5, 0, 1.5, 14, AlignRuleBrush);
                Bar(2, 2, 13, 4, AlignBarBrush);
                Bar(7, 8, 8, 4, AlignBarBrush);
                break;
            case FrameAlignment.AlignMode.Top:
                Bar(0, 0, 18, 1.5, AlignRuleBrush);
                Bar(3, 3, 4, 11, AlignBarBrush);
                Bar(11, 3, 4, 7, AlignBarBrush);
                break;
            case FrameAlignment.AlignMode.VerticalCentre:
                // Everything is centred on y 7: 6.25 + 0.75, 1.5 + 5.5 and 3.5 + 3.5.
                Bar(0, 6.25, 18, 1.5, AlignRuleBrush);
                Bar(3, 1.5, 4, 11, AlignBarBrush);
                Bar(11, 3.5, 4, 7, AlignBarBrush);
                break;
            case FrameAlignment.AlignMode.Bottom:
                // The rule fills y 12.5 to 14, and both bars end at y 12 (1 + 11 and 5 + 7).
                Bar(0, 12.5, 18, 1.5, AlignRuleBrush);
                Bar(3, 1, 4, 11, AlignBarBrush);
                Bar(11, 5, 4, 7, AlignBarBrush);
                break;
        }

        // A mode with no case returns an empty canvas.
        return canvas;
    }

    /// <summary>Three evenly spaced bars, side by side or stacked.</summary>
    private static Control DistributeIcon(bool horizontal)
    {
        var canvas = new Canvas { Width = 18, Height = 14 };
        // Bars step by 6.25 across (x 1, 7.25, 13.5, the last ending at 17) or by 4.25 down (y 1,
        // 5.25, 9.5, the last ending at 13), so all three stay inside the 18 by 14 canvas.
        for (var i = 0; i < 3; i++)
        {
            var bar = new Rectangle
            {
                Width = horizontal ? 3.5 : 16,
                Height = horizontal ? 12 : 3.5,
                Fill = AlignBarBrush,
                RadiusX = 0.5,
                RadiusY = 0.5
            };
            Canvas.SetLeft(bar, horizontal ? 1 + i * 6.25 : 1);
            Canvas.SetTop(bar, horizontal ? 1 : 1 + i * 4.25);
            canvas.Children.Add(bar);
        }

        return canvas;
    }

    private void EditCollage_Click(object sender, RoutedEventArgs e)
    {
        // The current selection may be null, which EnterAdvanced turns into an empty frame
        // selection.
        EnterAdvanced(Spread.Selected);
    }

    private void BackToCollages_Click(object sender, RoutedEventArgs e)
    {
        ExitAdvanced();
    }

    private void EnterAdvanced(PhotoBox box = null)
    {
        // Nothing happens when the editor is already open or no spread is current.
        if (_advanced || CurrentSpread is null)
        {
            return;
        }

        // Times the mode switch, so the log can compare the UI switch with the first render that
        // follows.
        var clock = Stopwatch.StartNew();
        _advanced = true;
        Spread.Advanced = true;
        // A given box becomes the sole selection; with none, the selection is cleared.
        Spread.SelectFrames(box is not null ? [box] : []);
        UpdateModeUi();
        // Read right after UpdateModeUi, so it covers only the UI switch. The stopwatch keeps
        // running, so the later reading in the continuation includes the wait for the first
        // render.
        var switched = clock.ElapsedMilliseconds;
        Spread.Rendered.ContinueWith(_ =>
            Log.Note($"advanced editor: UI switched in {switched} ms, first render landed after {clock.ElapsedMilliseconds} ms"));

        // The hint only shows the first few times.
        if (++_advancedEntries <= 3)
        {
            ShowToast(Strings.DragToMoveHandlesResizeDoubleClickAPhotoTo);
        }
    }

    private void ExitAdvanced()
    {
        if (!_advanced)
        {
            return;
        }

        _advanced = false;
        Spread.Advanced = false;
        UpdateModeUi();
        // Called after the flags are cleared, so the current spread is shown again in normal mode.
        ShowCurrent();
    }
}
