using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Rendering;
using TalbeLor.Services.Proofing;
using S = TalbeLor.Desktop.Texts.Strings;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Shows the client's live feedback for a shared proof and lets you publish a revision
/// or close the review. Everything goes through the proofing API with the store's API key.
/// </summary>
public sealed class ProofingStatusWindow : Window
{
    private readonly Func<AlbumProject?> _currentProject;
    private readonly ProofingStore? _store;
    private readonly ProofingApiClient _api;
    private readonly TalbeLor.Core.Models.ProofingSession _opened;
    private readonly string _token;

    private readonly TextBlock _title;
    private readonly Border _badge;
    private readonly TextBlock _badgeText;
    private readonly TextBlock _revision;
    private readonly TextBox _link;
    private readonly StackPanel _feedback;
    private readonly TextBlock _error;
    private readonly TextBlock _busy;
    private readonly Button _refresh;
    private readonly Button _upload;
    private readonly Button _printed;

    /// <summary>
    /// Raised when the album's saved proof state changes: new feedback fetched, a revision
    /// published, or the project marked printed. The owner persists it onto the project.
    /// </summary>
    public event Action? SessionChanged;

    /// <summary>The client asked to see these photos on the collage. The owner opens the editor.</summary>
    public event Action<ProofNavigation>? ShowPhotosRequested;

    /// <summary>
    /// Called before a new version is built and published. The owner returns whether to
    /// continue. Null means proceed.
    /// </summary>
    public Func<Task<bool>>? BeforeUpload { get; set; }

    // Design-time only. The view always opens with its album, store and token.
    public ProofingStatusWindow()
    {
        // Defaults keep every field non-null. The empty token never matches, so this instance
        // never writes to a project.
        _currentProject = () => null;
        _api = new ProofingApiClient();
        _token = "";
        _opened = new TalbeLor.Core.Models.ProofingSession();

        _title = Ui.Heading("");
        _badge = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 3) };
        _badgeText = new TextBlock { FontSize = 11.5, FontWeight = FontWeight.SemiBold };
        _revision = Ui.Muted("", 12.5);
        _link = Ui.Box();
        _feedback = new StackPanel { Spacing = 2 };
        _error = Ui.Error();
        _busy = Ui.Muted("", 12.5);

        _refresh = Ui.Button(S.Refresh, false, 32);
        _upload = Ui.Button(S.UploadNewVersion, true, 32);
        _printed = Ui.Button(S.MarkAsSentToPrint, false, 32);
        Ui.Dress(this, S.ProofingStatus2, width: 560, height: 640);
    }

    /// <summary>
    /// The live session of THIS window's album. Resolved through <c>_currentProject</c>, which
    /// binds the album at the moment this view opens. Falls back to the session captured at
    /// open while the project does not carry it.
    /// </summary>
    private TalbeLor.Core.Models.ProofingSession Session
    {
        get
        {
            var live = _currentProject()?.Proofing;
            // The project's session is used only while it carries this window's token. After the
            // user switches albums, reads fall back to the session captured at open, so nothing
            // written here touches the other album.
            return live is not null && live.Token == _token ? live : _opened;
        }
    }

    /// <summary>
    /// Whether the album this window belongs to is still the open one. The live session must
    /// still carry THIS window's token; otherwise the user switched albums mid-review in the
    /// same process and writing would mark the wrong album.
    /// </summary>
    private bool AlbumStillOpen => _currentProject()?.Proofing?.Token == _token;

    public ProofingStatusWindow(Func<AlbumProject?> currentProject, ProofingStore? store) : this()
    {
        _currentProject = currentProject;
        _store = store;
        // Token and opening session are captured once. A project with no proofing yields a fresh
        // session, and its token becomes the one this window compares against.
        _opened = currentProject()?.Proofing ?? new TalbeLor.Core.Models.ProofingSession();
        _token = _opened.Token;

        _title.Text = string.IsNullOrWhiteSpace(_opened.AlbumTitle) ? currentProject()?.ProjectName ?? "" : _opened.AlbumTitle;

        _link.Text = _opened.ProofUrl;
        _link.IsReadOnly = true;

        var open = Ui.Button(S.Open3, false, 32);
        var copy = Ui.Button(S.Copy, false, 32);
        open.Click += (_, _) => Ui.OpenUrl(_link.Text ?? "");
        copy.Click += async (_, _) => { await Ui.CopyAsync(this, _link.Text ?? ""); copy.Content = S.Copied; };

        _refresh.Click += async (_, _) => await RefreshAsync();
        _upload.Click += async (_, _) => await UploadAsync();
        _printed.Click += async (_, _) => await MarkPrintedAsync();
        var close = Ui.Button(S.Close, false, 32);
        close.Click += (_, _) => Close();

        _badge.Child = _badgeText;

        var header = new StackPanel { Spacing = 6 };
        header.Children.Add(_title);

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        statusRow.Children.Add(_badge);
        statusRow.Children.Add(_revision);
        header.Children.Add(statusRow);

        var linkRow = new DockPanel();
        var linkButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(6, 0, 0, 0) };
        linkButtons.Children.Add(open);
        linkButtons.Children.Add(copy);
        linkRow.Children.Add(Docked(linkButtons, Dock.Right));
        linkRow.Children.Add(_link);
        header.Children.Add(linkRow);

        header.Children.Add(Ui.Caption(S.CLIENTFEEDBACK));
        header.Children.Add(Ui.Muted(S.ClickARequestToSeeItsPhotosOnTheCollage, 11.5));

        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(_refresh);
        buttons.Children.Add(Gap());
        buttons.Children.Add(_upload);
        buttons.Children.Add(Gap());
        buttons.Children.Add(_printed);
        buttons.Children.Add(Gap());
        buttons.Children.Add(close);

        var footer = new StackPanel();
        footer.Children.Add(_error);
        footer.Children.Add(_busy);
        footer.Children.Add(buttons);

        var scroll = new ScrollViewer { Content = _feedback, Margin = new Thickness(0, 6, 0, 0) };

        var body = new DockPanel { Margin = new Thickness(20, 16) };
        body.Children.Add(Docked(header, Dock.Top));
        body.Children.Add(Docked(footer, Dock.Bottom));
        body.Children.Add(scroll);

        Content = body;

        SetStatus(_opened.Status, _opened.Revision);
        // The status is fetched each time the window opens. Until then the badge shows the saved
        // state.
        Opened += async (_, _) => await RefreshAsync();
    }

    private static Control Gap() => new Border { Width = 8 };

    private static Control Docked(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    // Feedback

    private async Task RefreshAsync()
    {
        var key = _store?.ApiKey;
        // Without a key nothing is fetched, and the window keeps the status saved on the project.
        if (key is null) { ShowError(S.TheProofingAPIKeyIsNotConfiguredSendTheAlbum); return; }

        SetWorking(true, S.FetchingTheStatus);
        var result = await _api.GetStatusAsync(key, _token);
        SetWorking(false);

        if (!result.Success || result.Data is null)
        {
            ShowError(result.Error ?? S.CouldnTFetchTheStatus);
            return;
        }
        // The error line is hidden only after a successful fetch, so a failed refresh leaves the
        // previous error visible.
        _error.IsVisible = false;

        // Save what the server said, so reopening the window or the app keeps the last
        // review state instead of the moment the share was created.
        var session = Session;
        // Only a non-blank status that differs, or a higher revision, counts as a change worth
        // persisting. A sync that only updates the time does not raise SessionChanged.
        var changed = (session.Status != result.Data.Status && !string.IsNullOrWhiteSpace(result.Data.Status))
                   || result.Data.Revision > session.Revision;
        // A blank status or a revision of zero from the server never clears what is already known.
        // For example, a revision of 0 keeps a stored 3.
        session.Status = string.IsNullOrWhiteSpace(result.Data.Status) ? session.Status : result.Data.Status;
        session.Revision = result.Data.Revision > 0 ? result.Data.Revision : session.Revision;
        session.LastSyncedUtc = DateTime.UtcNow;
        // Only if this window is still the open album. Otherwise the new feedback would be
        // pinned to a project it does not belong to (or another album the user switched to).
        if (changed && AlbumStillOpen) SessionChanged?.Invoke();

        SetStatus(session.Status, session.Revision);
        Fill(result.Data.Spreads);
    }

    private void Fill(IReadOnlyList<ProofSpreadInfo> spreads)
    {
        _feedback.Children.Clear();
        if (spreads.Count == 0)
        {
            _feedback.Children.Add(Ui.Muted(S.NoFeedbackYetTheClientHasnTReviewedThe, 12.5));
            return;
        }

        // Rows are sorted by spread order whatever order the server returns them in.
        foreach (var spread in spreads.OrderBy(s => s.Order))
        {
            // Status is compared case-insensitively. Any unknown status is shown as its raw text,
            // and a blank status is shown as pending.
            var (color, tone, label) = spread.Status.ToLowerInvariant() switch
            {
                "approved" => ("#26351F", "#8FD48A", "approved"),
                "change_requested" => ("#3A221E", "#E58C78", S.ChangeRequested),
                _ => ("#242A33", "#9CA8B6", string.IsNullOrWhiteSpace(spread.Status) ? "pending" : spread.Status)
            };

            var header = new DockPanel { Margin = new Thickness(0, 6, 0, 2) };
            header.Children.Add(Docked(Ui.Chip(label, color, tone), Dock.Right));

            // Clickable: shows this spread's photos on the collage.
            var show = Link(S.Show, S.GoToThisSpreadWithThePhotoNumbersTheClient,
                new ProofNavigation(spread.Order, Array.Empty<int>()));
            header.Children.Add(Docked(show, Dock.Right));
            show.Margin = new Thickness(0, 0, 10, 0);

            // Spread n covers pages 2n−1 and 2n. For example, spread 3 covers pages 5 and 6.
            header.Children.Add(new TextBlock
            {
                Text = string.Format(S.SpreadPages, spread.Order, spread.Order * 2 - 1, spread.Order * 2),
                FontWeight = FontWeight.SemiBold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            });
            _feedback.Children.Add(header);

            // When the portal has numbered a request, the row names the exact cells on the
            // collage. Older feedback carries no photo numbers, so the comment stands alone.
            if (spread.Requests.Count > 0 || spread.Note.Length > 0)
            {
                foreach (var request in spread.Requests)
                {
                    var line = Link("• " + request.Description, S.HighlightThesePhotosOnTheCollage,
                        new ProofNavigation(spread.Order, request.Photos));
                    line.Margin = new Thickness(6, 0, 0, 2);
                    _feedback.Children.Add(line);
                }

                if (spread.Note.Length > 0)
                    _feedback.Children.Add(new TextBlock
                    {
                        Text = "• “" + spread.Note + "”",
                        FontSize = 12.5,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Margin = new Thickness(6, 0, 0, 2)
                    });
            }
            else
            {
                foreach (var comment in spread.Comments)
                {
                    var line = new TextBlock
                    {
                        Text = "• " + comment,
                        FontSize = 12.5,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        Margin = new Thickness(6, 0, 0, 2)
                    };
                    line.Classes.Add("muted");
                    _feedback.Children.Add(line);
                }
            }
        }
    }

    private TextBlock Link(string text, string tip, ProofNavigation target)
    {
        var link = new TextBlock
        {
            Text = text,
            FontSize = 12.5,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Cursor = new Cursor(StandardCursorType.Hand),
            Foreground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(140, 230, 210))
        };
        ToolTip.SetTip(link, tip);
        link.PointerEntered += (_, _) => link.TextDecorations = Avalonia.Media.TextDecorations.Underline;
        link.PointerExited += (_, _) => link.TextDecorations = null;
        link.PointerPressed += (_, _) =>
        {
            // Checked at click time, because the user may have switched albums after the rows were
            // built.
            if (!AlbumStillOpen) { ShowError(S.ThisWindowBelongsToAnAlbumThatIsNoLongerOpen); return; }
            ShowPhotosRequested?.Invoke(target);
        };
        return link;
    }

    // Publishing a revision and closing the review

    private async Task UploadAsync()
    {
        // A second click while a job is running is ignored. A missing key or project also returns
        // silently here, unlike refresh, which shows an error.
        if (_working || _store?.ApiKey is not { } key || _currentProject() is not { } project) return;
        if (!AlbumStillOpen) { ShowError(S.ThisWindowBelongsToAnAlbumThatIsNoLongerOpen); return; }

        var session = Session;
        var current = ProofFingerprint.ForProject(project);
        var stored = session.SpreadFingerprints ?? new Dictionary<int, string>();
        // Fingerprints only tell which spreads changed when the page count matches the last
        // upload. With no stored fingerprints or a different count, every spread counts as
        // changed, so the whole album goes up.
        var sameStructure = stored.Count > 0 && current.Count == stored.Count;
        var changed = sameStructure
            ? current.Where(kv => !stored.TryGetValue(kv.Key, out var old) || old != kv.Value).Select(kv => kv.Key).ToList()
            : current.Keys.ToList();

        if (changed.Count == 0)
        {
            await InfoDialog.Show(this, S.UploadNewVersion, S.NoChangesSinceTheLastVersion);
            return;
        }

        // Let the owner settle pending edits first: the upload writes outside the app.
        if (BeforeUpload is not null && !await BeforeUpload()) return;

        // A partial upload needs the feature switch, an unchanged spread count and at least one
        // untouched spread. With 12 spreads and 12 changed, the whole album is sent instead.
        var partial = ProofingStore.PartialUpdates && sameStructure && changed.Count < current.Count;
        if (!await InfoDialog.Confirm(this, S.UploadNewVersion,
                partial
                    ? string.Format(S.UploadTheChangedSpreadSAsANewRevisionThe, changed.Count)
                    : S.UploadTheWholeAlbumAgainAsANewRevisionThe, InfoIllustration.None,
                confirmText: S.Upload, cancelText: S.Cancel))
            return;

        _error.IsVisible = false;
        SetWorking(true, S.PreparingSpreads2);
        try
        {
            var only = partial ? new HashSet<int>(changed) : null;
            // Rendering runs off the UI thread. A null set renders every spread.
            var images = await Task.Run(() => new ProofExporter().RenderSpreads(project, only, 1500, 220_000,
                progress: null, TalbeLor.Desktop.Services.SettingsStore.Current.ProofFileNameOpacity));
            SetWorking(true, partial ? string.Format(S.UploadingChangedSpreadS, images.Count) : S.UploadingTheNewRevision);
            var spreads = images.Select(i => new ProofingApiClient.SpreadImage(i.Order, i.Jpeg, i.Photos)).ToList();

            var result = await _api.UploadRevisionAsync(key, _token, spreads, partial);
            SetWorking(false);

            if (!result.Success) { ShowError(result.Error ?? S.UploadFailed); return; }

            // A partial update keeps the portal's other spreads, so their keys carry over.
            var refs = partial
                ? new Dictionary<int, ProofSpreadRef>(session.SpreadRefs ?? new Dictionary<int, ProofSpreadRef>())
                : new Dictionary<int, ProofSpreadRef>();
            // Rendered refs overwrite by order. In a partial upload, spreads that were not
            // rendered keep their previous entries.
            foreach (var (order, value) in ProofReferences.From(images)) refs[order] = value;

            // If the server reports no revision number (zero or less), the local count is bumped
            // by one so the badge still moves forward.
            session.Revision = result.Revision > 0 ? result.Revision : session.Revision + 1;
            session.Spreads = current.Count;
            // Fingerprints are stored only after a successful upload. A failed or cancelled upload
            // leaves the old baseline, so the next attempt sees the same changes.
            session.SpreadFingerprints = current;
            session.SpreadRefs = refs;
            session.LastSyncedUtc = DateTime.UtcNow;
            if (AlbumStillOpen) SessionChanged?.Invoke();

            // Refresh after saving so the badge and feedback show the server's view of the new
            // revision.
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Log.Error("proof revision upload failed", ex);
            SetWorking(false);
            ShowError(ex.Message);
        }
    }

    private async Task MarkPrintedAsync()
    {
        // Unlike upload, no project is needed, since only the token is sent.
        if (_working || _store?.ApiKey is not { } key) return;
        if (!AlbumStillOpen) { ShowError(S.ThisWindowBelongsToAnAlbumThatIsNoLongerOpen); return; }

        if (!await InfoDialog.Confirm(this, S.MarkAsSentToPrint,
                S.MarkThisAlbumAsSentToPrintThisClosesThe, InfoIllustration.None,
                confirmText: S.MarkAsSentToPrint, cancelText: S.Cancel, danger: true))
            return;

        SetWorking(true, S.ClosingTheReview);
        var result = await _api.MarkPrintedAsync(key, _token);
        SetWorking(false);

        if (!result.Success) { ShowError(result.Error ?? S.ThatDidNotWork); return; }

        var session = Session;
        // The status is set locally rather than waiting for a refresh, so the print button
        // disables at once.
        session.Status = "printed";
        session.LastSyncedUtc = DateTime.UtcNow;
        if (AlbumStillOpen) SessionChanged?.Invoke();
        SetStatus(session.Status, session.Revision);
    }

    // State

    private void SetStatus(string status, int revision)
    {
        // A blank status is shown as "sent". Values are lowercased, so the switch matches
        // regardless of the server's casing.
        var value = string.IsNullOrWhiteSpace(status) ? "sent" : status.ToLowerInvariant();
        _badgeText.Text = value.Replace('_', ' ').ToUpperInvariant();
        // The revision is shown as at least 1, even before any revision was recorded.
        _revision.Text = string.Format(S.Revision, Math.Max(1, revision));

        var (background, foreground) = value switch
        {
            "approved" => ("#26351F", "#8FD48A"),
            "in_review" => ("#3A2E18", "#F2C23E"),
            "printed" => ("#1F2A35", "#8FB6D4"),
            _ => ("#2A3038", "#C7D0DA")
        };
        _badge.Background = new SolidColorBrush(Avalonia.Media.Color.Parse(background));
        _badgeText.Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(foreground));

        // Sealing an album the client has not approved would print over their comments.
        _printed.IsEnabled = value == "approved" && !_working;
        // A printed album is final; uploading another version afterwards would surprise.
        _upload.IsEnabled = value != "printed" && !_working;
        _refresh.IsEnabled = !_working;
    }

    private void SetWorking(bool working, string? text = null)
    {
        _working = working;
        // Every call re-applies SetStatus, so the buttons disable while working and come back once
        // it ends.
        _busy.Text = working ? text ?? "" : "";
        _busy.IsVisible = working;
        SetStatus(Session.Status, Session.Revision);
    }

    private bool _working;

    private void ShowError(string message)
    {
        _error.Text = message;
        _error.IsVisible = true;
    }
}
