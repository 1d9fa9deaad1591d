using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Editor;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Shared chrome (scroll, section headers, labelled rows, colour button) for the Photoshop-shaped
/// panels.
/// Each subclass is given the <b>selected</b> objects; its controls show the <b>last</b>
/// one — the same object that drives the control points painted on the canvas, so the
/// parameters and the canvas can never show two different things.
/// <para>
/// Every control edits all items, which is Photoshop's rule and costs single-item use
/// nothing: one object selected is just the degenerate case. An edit is recorded once
/// no matter how many items it changed.
/// </para>
/// </summary>
public abstract class InspectorPanel<T> : UserControl where T : class
{
    protected AlbumEditor? _editor;
    protected bool _loading;

    /// <summary>
    /// Raised on the first half of every edit — "this data has changed" — so the caller can
    /// re-parse, re-resolve and repaint at once. Raising it here rather than from the focused
    /// control's change event makes a swatch redraw its picture from the <i>new</i> value, where
    /// the event would be what told it about the old one (one step behind, every time).
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// The second half, fired when the edit becomes a step on the undo stack: a slider commits a
    /// burst (one that recorded nothing raises nothing), a typed number commits on its own.
    /// Callers that only need to save hang off this; everything that redraws hangs off
    /// <see cref="Changed"/>.
    /// </summary>
    public event Action? Committed;

    /// <summary>The object whose controls show data — the last selected one.</summary>
    protected T? Primary => Items.LastOrDefault();
    protected void RaiseChanged() => Changed?.Invoke();
    protected void RaiseCommitted() => Committed?.Invoke();

    /// <summary>
    /// Wraps panel content for the right-hand side: a theme-coloured surface (the template's
    /// filled area) that scrolls when the content passes the panel height, and pads the content so
    /// the text keeps an even margin.
    /// </summary>
    protected Control Host(Control content)
    {
        var surface = new Border();
        surface.Child = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            AllowAutoHide = false,
            Content = new Border { Padding = new Thickness(14, 8, 16, 16), Child = content },
        };
        surface.Bind(Border.BackgroundProperty,
            surface.GetResourceObservable("PanelBrush"));
        return surface;
    }

    /// <summary>
    /// Edits every object in <see cref="Items"/>. Consecutive edits within a short pause form
    /// one undoable gesture (a slider drag, a typed number); discrete actions use <see cref="Act"/>.
    /// </summary>
    protected void Edit(Action<T> change)
    {
        // Silently ignored while loaders are writing values into the controls, so showing a
        // selection never files an edit. Also ignored with no editor or an empty selection.
        if (_loading || _editor is null || Items.Count == 0) return;
        // Only the first edit of a burst opens a gesture. Later edits join it until the pause
        // timer or a Commit closes it.
        _pending ??= _editor.BeginGesture();
        foreach (var item in Items) change(item);
        // The data changed the instant the control fired; say so now. Only the undo step waits
        // (below), so a live slider repaints every movement but files one undo per burst.
        Changed?.Invoke();
        // Restarting the timer pushes the commit back on every edit, so a drag commits 600 ms
        // after the last movement, not after the first.
        _commitTimer.Stop();
        _commitTimer.Start();
    }

    /// <summary>A discrete, <b>selection-wide</b> change that commits at once — a swatch, a
    /// switch, a cut, "select similar". Commits whatever was pending <i>first</i>: if the pause
    /// timer had not yet fired on that earlier edit, folding it into this gesture would take the
    /// earlier step back too, with it.</summary>
    protected void Act(Action<T> change)
    {
        if (_loading || _editor is null || Items.Count == 0) return;
        // The earlier burst is closed before this gesture opens, so undoing this action leaves
        // that earlier step in place.
        Commit();
        var id = _editor.BeginGesture();
        foreach (var item in Items) change(item);
        Changed?.Invoke();
        // EndGesture reports whether anything was recorded. A gesture that changed nothing raises
        // no Committed, so no empty undo step reaches the savers.
        if (_editor.EndGesture(id)) Committed?.Invoke();
    }

    /// <summary>Commits any pending gesture unconditionally, so the next edit begins its own.
    /// Used where the user makes a single large move (a drag) whose end is known, as against
    /// small incremental ones that the pause timer batches.</summary>
    protected void BeginRun()
    {
        Commit();
        // The commit above always clears the pending id, so this always opens a fresh gesture. It
        // stays null when no editor is attached.
        _pending ??= _editor?.BeginGesture();
    }

    /// <summary>Open an edit gesture if none is pending, without ending any current one — for a
    /// run of <b>discrete</b> edits that should land as a single undoable step together with the
    /// <see cref="Touched"/> that follows each (a held arrow, an Enter pressed in the name box).</summary>
    protected void EnsureRun() => _pending ??= _editor?.BeginGesture();

    /// <summary>The paired <b>half</b> of a set of discrete edits that a single undo should take
    /// back together: the caller's own handler has already applied them; this pulls them onto the
    /// undo stack and fires the change, so the canvas and the panel redraw and the caller can save.</summary>
    protected void Touched()
    {
        // The gesture is opened after the caller has already changed the data. This relies on the
        // editor capturing those changes when the gesture ends, not when it begins.
        _pending ??= _editor?.BeginGesture();
        Changed?.Invoke();
        _commitTimer.Stop();
        _commitTimer.Start();
    }

    private string? _pending;
    private readonly DispatcherTimer _commitTimer;

    public void Commit()
    {
        // The timer is stopped even when nothing is pending, so a stale tick cannot fire a commit
        // later.
        _commitTimer.Stop();
        var id = _pending;
        if (id is null || _editor is null) return;
        // The pending id is cleared before EndGesture runs, so a Committed handler that edits
        // again opens a new gesture and does not re-end this one.
        _pending = null;
        if (_editor.EndGesture(id)) Committed?.Invoke();
    }
    protected readonly List<Action<T>> _loaders = new();
    private const int CommitAfterMs = 600;

    protected List<T> Items { get; set; } = new();
    protected InspectorPanel()
    {
        // The commit runs at Background priority on the UI thread, so input and layout go first
        // and the commit never races an edit on another thread.
        _commitTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(CommitAfterMs), DispatcherPriority.Background, (_, _) => Commit());
        // Stopped straight away, so the first tick only ever follows an Edit or Touched that
        // restarts it.
        _commitTimer.Stop();
        // Leaving the panel closes the burst at once, so a change does not sit uncommitted while
        // the user works on the canvas.
        PointerExited += (_, _) => Commit();
    }
    protected void ReloadValues()
    {
        var item = Primary;
        if (item is null) return;
        // With this flag set, the value-changed handlers fired by the loaders return early in Edit
        // and Act instead of writing back into every selected item.
        _loading = true;
        // Values always come from the last selected item. With several items selected, other items
        // that differ only change once the user edits the control.
        try { foreach (var loader in _loaders) loader(item); }
        finally { _loading = false; }
    }

    /// <summary>A foldout section whose header shows <paramref name="summary"/> of the shown
    /// object while the section is folded.</summary>
    protected StackPanel Section(Panel parent, string name, Func<T, string> summary)
    {
        var tb = SummaryText();
        _loaders.Add(item => tb.Text = summary(item));
        return Section(parent, name, tb);
    }
    /// <summary>The muted line in a section header that carries the value: "lin, 22° to
    /// 238°" or "rect, 3 stops". Ellipsised when it runs out of room.</summary>
    protected static TextBlock SummaryText() => new()
    {
        Classes = { "muted" },
        FontSize = 11,
        TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new(10, 0, 0, 0),
    };
    protected static StackPanel Section(Panel parent, string name, TextBlock? summary = null)
    {
        var body = new RuledStack { Spacing = 5 };
        // The rules are a separate overlay rather than borders on the rows: drawn midway
        // between visible rows, and the stack's own bounds mean the outer top and bottom ends get none.
        var holder = new Grid { Margin = new(0, 3, 0, 0), Children = { body, body.Rules } };
        var chevron = new TextBlock { Classes = { "muted" }, FontSize = 10, Width = 14, VerticalAlignment = VerticalAlignment.Center };
        void Fold()
        {
            var folded = TalbeLor.Desktop.Services.SettingsStore.Current.FoldedPanelSections
                .Contains(name);
            holder.IsVisible = !folded;
            chevron.Text = folded ? "▸" : "▾";
            if (summary is not null) summary.IsVisible = folded;
        }
        var header = new DockPanel
        {
            Cursor = new(Avalonia.Input.StandardCursorType.Hand),
            Background = Brushes.Transparent,
            Margin = new(0, 6, 0, 1),
            Children =
            {
                Docked(chevron, Dock.Left),
            },
        };
        // The section's icon (a sun for Light, a contrast half-disc for Color) sits with
        // the name, so the headings read at a glance rather than only to those who know
        // the app's vocabulary. Accent-coloured, so it stands apart from the heading text.
        if (PanelIcons.For(name, 15) is { } icon)
        {
            icon.Margin = new(0, 0, 7, 0);
            icon.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(Docked(icon.Themed(TemplatedControl.ForegroundProperty, "AccentBrush"), Dock.Left));
        }
        var caption = Caption(name);
        caption.Margin = default;
        caption.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(Docked(caption, Dock.Left));
        header.Children.Add(summary ?? new TextBlock());
        // A divider goes only between sections, never above the first one.
        if (parent.Children.Count > 0)
            parent.Children.Add(new Border { Height = 1, Margin = new(0, 7, 0, 0) }.Themed(Border.BackgroundProperty, "PanelBorderBrush"));
        ToolTip.SetTip(header, Strings.ClickToFoldOrUnfold);
        header.PointerPressed += (_, _) =>
        {
            var folded = TalbeLor.Desktop.Services.SettingsStore.Current.FoldedPanelSections;
            // Remove returning false means the section was unfolded, so the click toggles it. The
            // name is the key, so sections that share a name fold together.
            if (!folded.Remove(name)) folded.Add(name);
            // Saved on every click so the folded state survives a restart. Fold then re-reads the
            // same store, keeping header and body in step.
            TalbeLor.Desktop.Services.SettingsStore.Save();
            Fold();
        };
        Fold();
        parent.Children.Add(header);
        parent.Children.Add(holder);
        return body;
    }
    protected static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 10.5,
        FontWeight = FontWeight.SemiBold,
        Margin = new(0, 12, 0, 0),
        Classes = { "muted" },
    };
    /// <summary>A control's label, carrying its icon when the vocabulary has one.</summary>
    protected static TextBlock Label(string text, string? tip = null)
    {
        var label = new TextBlock { FontSize = 12, Classes = { "muted" }, VerticalAlignment = VerticalAlignment.Center };
        if (PanelIcons.For(text, 13) is { } icon)
        {
            icon.Margin = new(0, 0, 6, -2); label.Inlines = new() { new InlineUIContainer(icon), new Run(text) };
        }
        else label.Text = text;
        if (tip is not null) ToolTip.SetTip(label, tip);
        return label;
    }
    /// <summary>Docks a control to one end of a dock panel. Returns the
    /// control so it can still be placed.</summary>
    protected static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }
    /// <summary>One number box, one place to make the width/height/margins a product decision.</summary>
    protected static TextBox ValueBox() => new()
    {
        Width = 54,
        Height = 26,
        MinHeight = 26,
        Padding = new(6, 2),
        FontSize = 12,
        VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
    };
    /// <summary>One "label ——— 12%" row, exact both ways: the box takes a typed value (Enter or focus-leave), the slider
    /// drags. Both write through the edit pipeline, so autosave and per-item application hold.</summary>
    protected Control SliderRow(string label, double min, double max, string unit,
        int decimals, Func<T, double> read, Action<T, double> write, string? tip = null,
        Control? extra = null)
    {
        // Invariant culture keeps the decimal point a '.', so the text always parses back through
        // ApplyTyped on any locale.
        string Shown(double v) => v.ToString("F" + decimals, System.Globalization.CultureInfo.InvariantCulture) + unit;
        var box = ValueBox();
        var slider = new Slider { Minimum = min, Maximum = max };
        slider.PropertyChanged += (_, e) =>
        {
            if (e.Property != Avalonia.Controls.Primitives.RangeBase.ValueProperty) return;
            // The label follows the handle as it moves, so the reading during the drag is the
            // value that will land — not the one from before it began.
            box.Text = Shown(slider.Value);
            // Rounded to the shown precision, so the stored value matches the box. With 0
            // decimals, 12.4 is stored as 12.
            var v = Math.Round(slider.Value, decimals);
            Edit(item => write(item, v));
        };
        void ApplyTyped()
        {
            // Text that still reads as the slider's own value was not typed, so nothing is applied.
            if (box.Text == Shown(slider.Value)) return;
            // Only digits, signs and separators are kept, so "12%" or "12 px" still parse. A
            // decimal comma becomes a point, so "1,5" gives 1.5.
            var digits = new string((box.Text ?? "")
                .Where(c => char.IsDigit(c) || c is '-' or '.' or ',').ToArray()).Replace(',', '.');
            if (double.TryParse(digits, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v))
                slider.Value = Math.Clamp(v, min, max);
            // Always rewritten, so rejected or out-of-range text snaps back to the value that took
            // effect: 150 typed with max 100 shows 100.
            box.Text = Shown(slider.Value);
        }
        box.LostFocus += (_, _) => ApplyTyped();
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Avalonia.Input.Key.Enter) return;
            ApplyTyped();
            // Marked handled so Enter doesn't also reach a default button or the parent.
            e.Handled = true;
        };
        _loaders.Add(item =>
        {
            // Clamped before it reaches the slider, so stored values outside the range don't make
            // the slider clamp and fire an edit. The loading flag would block that edit anyway.
            var v = Math.Clamp(read(item), min, max);
            slider.Value = v;
            box.Text = Shown(v);
        });
        var caption = Label(label, tip);
        caption.TextWrapping = TextWrapping.Wrap;
        // Negative vertical margins keep the slider's tall template from making the row taller
        // than the label and box.
        slider.Margin = new Thickness(4, -8, 6, -8);
        slider.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(slider, 1);
        Grid.SetColumn(box, 2);
        var grid = new Grid
        {
            ColumnDefinitions = new("100,*,Auto,Auto"),
            Children =
            {
                caption,
                slider,
                box,
            },
        };
        // A trailing control (the Scatter section's "random per…" switch) shares the value's own
        // row rather than making a second row, so it sits where the user's eye already is.
        if (extra is not null)
        {
            extra.Margin = new(6, 0, 0, 0);
            Grid.SetColumn(extra, 3);
            grid.Children.Add(extra);
        }
        if (tip is not null) ToolTip.SetTip(slider, tip);
        return grid;
    }

    /// <summary>"label                  [toggle]": the switch docked right, the label filling the rest.</summary>
    protected Control SwitchRow(string label, Func<T, bool> read, Action<T, bool> write, string? tip = null)
    {
        var toggle = new ToggleSwitch()
        {
            OnContent = null,
            OffContent = null,
            MinWidth=0
        };
        toggle.IsCheckedChanged += (_, _) =>
        {
            // A null (indeterminate) state counts as off.
            var on = toggle.IsChecked == true;  
            Act(item => write(item, on));
        };
        _loaders.Add(item => toggle.IsChecked = read(item));
        return new DockPanel
        { 
            Children = {
                Docked(toggle, Dock.Right),
                Label(label, tip)
        }};
    }
    protected Button ColorButton(Func<T, string> read, Action<T, string> write, string tip)
    {
        var button = new Button { Width = 26, Height = 26, MinWidth = 0, Padding = new(0),
            CornerRadius = new(4), BorderThickness = new(1),
            BorderBrush = new SolidColorBrush(Color.FromRgb(85, 87, 94), 1) };
        ToolTip.SetTip(button, tip);
        button.Click += async (_, _) =>
        {
            var item = Primary;
            // Gate on the picker specifically: a host without one — headless tests,
            // scripting — is a legitimate no-op.
            if (item is null || PickColor is null) return;
            // A pending burst is closed before awaiting the picker, so the dialog's wait can't
            // fold the colour into an earlier slider gesture.
            Commit();
            // Read from the primary only. The picked colour is then written to every selected
            // item.
            var picked = await PickColor(read(item));
            if (picked is not null)
            {
                Act(it => write(it, picked));
                // The swatch is repainted from the stored value, since Act writes data but
                // refreshes no controls itself.
                ReloadValues();
            }
        };
        _loaders.Add(item =>
        {
            // Text that doesn't parse shows as a white swatch rather than an error.
            button.Background = ColorPickerWindow.Parse(read(item)) is { } c
                ? new SolidColorBrush(c, 1) : Brushes.White;
        });
        return button;
    }
    /// <summary>The host's swatch picker. Returns a "#RRGGBB" string or null when cancelled.
    /// Wired by the host that owns the color service; null in tests, where it simply no-ops.</summary>
    public Func<string, Task<string?>>? PickColor { get; set; }
}

/// <summary>
/// A stack whose visible rows are separated by hairline rules drawn midway between them.
/// The rules are redrawn whenever the stack arranges, so they follow rows that change
/// height or come and go.
/// </summary>
public sealed class RuledStack : StackPanel
{
    /// <summary>The separator rules overlaid between the stack's own children:
    /// drawn from the arranged bounds, so they shift with the content
    /// they mark whenever a row changes.</summary>
    public Control Rules { get; }
    public RuledStack() => Rules = new StackRules(this) { IsHitTestVisible = false };

    protected override Avalonia.Size ArrangeOverride(Avalonia.Size finalSize)
    {
        // The rule overlay is a sibling, not a child, so nothing would invalidate it otherwise.
        // Redrawing after each arrange keeps the lines on the rows as they move.
        var size = base.ArrangeOverride(finalSize);
        Rules.InvalidateVisual();
        return size;
    }

    private sealed class StackRules(StackPanel stack) : Control
    {
        public override void Render(DrawingContext context)
        {
            if (this.FindResource("PanelBorderBrush") is not IBrush brush) return;
            var pen = new Pen(brush, 1);
            Control? previous = null;
            using (context.PushOpacity(0.55))
                foreach (var child in stack.Children)
                {
                    // Hidden rows are skipped, so folding or hiding a row never leaves two rules
                    // together.
                    if (!child.IsVisible) continue;
                    if (previous is not null)
                    {
                        // Midway between the rows, snapped to a whole pixel plus 0.5, so the 1-px
                        // line lands on one device row. A gap from 40 to 46 draws at y 43.5.
                        var y = Math.Round((previous.Bounds.Bottom + child.Bounds.Top) / 2) + 0.5;
                        context.DrawLine(pen, new(0, y), new(Bounds.Width, y));
                    }
                    previous = child;
                }
        }
    }
}
