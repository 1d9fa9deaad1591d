/*
 * Shows album files with their proofing stage, first from each album's saved data, then refreshed
 * from the proofing service's live status. LoadAsync builds _entries and Fill rebuilds the visible
 * rows from them. Filter, search and hidden changes only call Fill, so entries are read again only
 * when the window opens or Refresh is clicked. Each row offers the review link, hide or unhide
 * through the store, and Open, which raises OpenRequested with the album path and closes the
 * window.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TalbeLor.Core.Models;
using TalbeLor.Services.Proofing;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TalbeLor.Desktop.Views;

public sealed class ProofingDashboardWindow : Window
{
    /// <summary>
    /// Matches switches on SelectedIndex, so this order must stay in step with its cases: index 1
    /// is needs attention, 6 is sent to print, and so on.
    /// </summary>
    private static readonly string[] Filters =
    {
        Strings.AllStatuses, Strings.NeedsAttention, Strings.ChangesRequested, Strings.ApprovedReadyToPrint,
        Strings.InReview, Strings.AwaitingReview, Strings.SentToPrint, Strings.NotSent,
    };

    /// <summary>
    /// When null, nothing counts as archived, hiding does nothing, and no live status is fetched.
    /// </summary>
    private readonly ProofingStore? _store;
    private readonly IReadOnlyList<string> _albums;
    private readonly Func<string?> _openPath;
    private readonly Func<AlbumProject?> _openProject;
    private readonly ComboBox _filter;
    private readonly TextBox _search;
    private readonly CheckBox _archived;
    private readonly StackPanel _rows;
    private readonly TextBlock _summary;
    private List<ProofEntry> _entries = new();
    /// <summary>
    /// Time the last live refresh finished; while null, the summary carries no live timestamp.
    /// </summary>
    private DateTime? _liveAt;

    /// <summary>
    /// Builds the controls with empty sources; the full constructor chains here and alone wires
    /// events and loading.
    /// </summary>
    public ProofingDashboardWindow()
    {
        _albums = Array.Empty<string>();
        _openPath = () => null;
        _openProject = () => null;
        _filter = new ComboBox { ItemsSource = Filters, SelectedIndex = 0, MinWidth = 200 };
        _search = Ui.Box(null, Strings.SearchAlbumClientNameOrEmail);
        _archived = new CheckBox { Content = Strings.ShowHidden };
        _rows = new StackPanel { Spacing = 4 };
        _summary = Ui.Muted("", 12);
        Ui.Dress(this, Strings.ProofingDashboard2, 820, 620);
    }

    public ProofingDashboardWindow(ProofingStore? store, IReadOnlyList<string> albums, Func<string?> openPath, Func<AlbumProject?> openProject) : this()
    {
        _store = store;
        _albums = albums;
        _openPath = openPath;
        _openProject = openProject;

        var refresh = Ui.Button(Strings.Refresh, false, 32);
        refresh.Click += async (_, _) => await LoadAsync();
        _filter.SelectionChanged += (_, _) => Fill();
        _search.TextChanged += (_, _) => Fill();
        _archived.IsCheckedChanged += (_, _) => Fill();

        var heading = new StackPanel { Spacing = 8 };
        heading.Children.Add(Ui.Heading(Strings.ProofingDashboard2));
        heading.Children.Add(Ui.Muted(Strings.WhereEveryAlbumSClientReviewStandsTheLive, 12.5));

        var toolbar = new DockPanel();
        toolbar.Children.Add(Docked(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(8,0,0,0),
                                                     Children = { _archived, refresh } }, Dock.Right));
        toolbar.Children.Add(Docked(_filter, Dock.Left));
        toolbar.Children.Add(new Border { Margin = new(8,0,0,0), Child = _search });

        heading.Children.Add(toolbar);

        Content = new DockPanel
        {
            Margin = new(20, 16, 20, 14),
            Children =
            {
                Docked(heading, Dock.Top),
                Docked(_summary, Dock.Bottom),
                new ScrollViewer { Content = _rows, Margin = new(0, 10, 0, 8) },
            },
        };

        Opened += async (_, _) => await LoadAsync();
    }

    /// <summary>Raised with the album's path when its Open button is clicked.</summary>
    public event Action<string>? OpenRequested;

    /// <summary>
    /// Returns the same control so it can sit inline inside the Children initializers.
    /// </summary>
    private static Control Docked(Control control, Dock dock) { DockPanel.SetDock(control, dock); return control; }

    private async Task LoadAsync()
    {
        var openPath = _openPath();
        // Missing files are dropped. The album whose path matches the open one, ignoring case, is
        // read from the in-memory project, so unsaved changes show; the rest come from disk.
        _entries = _albums.Where(File.Exists).Select(path =>
            string.Equals(path, openPath, StringComparison.OrdinalIgnoreCase) && _openProject() is { } live
                ? ProofingOverview.FromProject(path, live)
                : ProofingOverview.Read(path)).ToList();
        // Fills once with saved stages so rows appear before any network call.
        Fill();

        var key = _store?.ApiKey;
        // Appends to the summary Fill just set, and leaves the saved stages as they are.
        if (key is null) { _summary.Text += Strings.LiveStatusNeedsTheProofingKeySendAnAlbumOnce; return; }

        var api = new ProofingApiClient();
        // At most four status requests run at once; with ten sessions, six wait for a free slot.
        using var gate = new SemaphoreSlim(4);
        // Albums never sent or already printed are skipped.
        await Task.WhenAll(_entries.Where(e => e.HasSession && e.Stage != ProofStage.Printed).Select(async entry =>
        {
            await gate.WaitAsync();
            try
            {
                var status = await api.GetStatusAsync(key, entry.Token);
                if (status?.Success == true && status.Data is { } data)
                {
                    entry.Stage = ProofingOverview.StageFrom(data.Status, data.Spreads);
                    // A revision of zero or less from the service keeps the local revision.
                    entry.Revision = data.Revision > 0 ? data.Revision : entry.Revision;
                }
            }
            catch (Exception error) { Log.Error("dashboard status", error); }
            finally { gate.Release(); }
        }));

        _liveAt = DateTime.Now;
        Fill();
    }

    /// <summary>
    /// Needs attention (index 1) covers changes requested and approved, the same two stages Fill
    /// counts as needing.
    /// </summary>
    private bool Matches(ProofEntry entry) => _filter.SelectedIndex switch
    {
        1 => entry.Stage is ProofStage.ChangesRequested or ProofStage.Approved,
        2 => entry.Stage == ProofStage.ChangesRequested,
        3 => entry.Stage == ProofStage.Approved,
        4 => entry.Stage == ProofStage.InReview,
        5 => entry.Stage == ProofStage.AwaitingReview,
        6 => entry.Stage == ProofStage.Printed,
        7 => entry.Stage == ProofStage.NotSent,
        _ => true,
    };

    private void Fill()
    {
        // Rows are rebuilt from scratch on every call.
        _rows.Children.Clear();
        var search = _search.Text?.Trim() ?? "";
        var showHidden = _archived.IsChecked == true;
        var shown = _entries
            .Where(e => showHidden || _store?.IsArchived(e.AlbumPath) != true)
            .Where(Matches)
            .Where(e => search.Length == 0 ||
                        $"{e.Title} {e.ClientName} {e.ClientEmail}"
                            .Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => ProofingOverview.Style(e.Stage).Item4)
            .ThenBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        foreach (var entry in shown) _rows.Children.Add(Row(entry));
        if (shown.Count == 0) _rows.Children.Add(Ui.Muted(Strings.NoAlbumsHere, 12.5));

        // The summary counts all entries, including hidden and filtered-out ones.
        var needing = _entries.Count(e => e.Stage is ProofStage.ChangesRequested or ProofStage.Approved);
        _summary.Text = string.Format(Strings.ProofingSummary, _entries.Count, _entries.Count(e => e.HasSession), needing)
                      + (_liveAt is { } at ? string.Format(Strings.LiveStatusAt, at) : "");
    }

    private Control Row(ProofEntry entry)
    {
        var (stage, tint, foreground, _) = ProofingOverview.Style(entry.Stage);
        var hidden = _store?.IsArchived(entry.AlbumPath) ?? false;

        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (!string.IsNullOrWhiteSpace(entry.ProofUrl))
        {
            var link = Ui.Button(Strings.Link, false, 28);
            ToolTip.SetTip(link, Strings.OpenTheClientSReviewPage);
            link.Click += (_, _) => Ui.OpenUrl(entry.ProofUrl);
            tools.Children.Add(link);
        }

        var visibility = Ui.Button(hidden ? Strings.Unhide : Strings.Hide, false, 28);
        ToolTip.SetTip(visibility, hidden ? Strings.ShowThisAlbumInTheListAgain : Strings.HideThisAlbumFromTheDashboardTheAlbumIsNot);
        // The label and tooltip were chosen from hidden when the row was built; Fill rebuilds the
        // row so they flip.
        visibility.Click += (_, _) => { _store?.SetArchived(entry.AlbumPath, !hidden); Fill(); };
        tools.Children.Add(visibility);

        var open = Ui.Button(Strings.Open2, true, 28);
        open.Click += (_, _) => { OpenRequested?.Invoke(entry.AlbumPath); Close(); };
        tools.Children.Add(open);

        // Joins only non-blank parts; with a session, a revision of 0 is shown as 1, and without
        // one only the client name remains.
        var lines = string.Join(" · ", new[]
        {
            entry.ClientName,
            entry.HasSession ? string.Format(Strings.Rev, Math.Max(1, entry.Revision)) : null,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

        return new Border
        {
            Padding = new(10, 8),
            CornerRadius = new(6),
            Background = new SolidColorBrush(Color.FromRgb(29, 33, 41)),
            Opacity = hidden ? 0.6 : 1,
            Child = new DockPanel
            {
                Children =
                {
                    Docked(tools, Dock.Right),
                    Docked(new Border { Width = 190, Child = Ui.Chip(stage, tint, foreground), HorizontalAlignment = HorizontalAlignment.Left }, Dock.Left),
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock { Text = entry.Title, FontWeight = FontWeight.SemiBold, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis },
                            Ui.Muted(lines.Length == 0 ? Path.GetFileName(entry.AlbumPath) : lines, 11.5),
                        },
                    },
                },
            },
        };
    }
}
