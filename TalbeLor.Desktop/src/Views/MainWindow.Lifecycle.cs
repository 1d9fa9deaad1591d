/*
 * Runs the main window's lifecycle: it builds and wires the interface, holds startup behind a
 * licence check, opens albums, moves between collages and settles unsaved work before leaving or
 * closing. The constructor loads settings and wires each feature area. The Opened handler then
 * either runs the licence gate or, when SkipLicenseGate is set, installs the self-test licence;
 * both paths end by opening the start album and any linked design. OpenAlbum builds a session,
 * ShowSession resets per-album state, and ShowCurrent draws the collage at _index, which GoTo and
 * the key handler move. ConfirmLeaveAsync, TrySave and OnClosing share _session and
 * _closingConfirmed, so a close is asked about once and the follow-up Close passes through.
 */
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalbeLor.Core;
using TalbeLor.Core.Models;
using TalbeLor.Services.Art;
using TalbeLor.Desktop.Services;
using TalbeLor.Services.Offers;
using TalbeLor.Desktop.Texts;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using TalbeLor.Services;
using TalbeLor.Services.Licensing;
using TalbeLor.Services.Updates;
namespace TalbeLor.Desktop.Views;
/// <summary>The application window: open an album, follow the collages, edit and save.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set once leaving has been settled (saved, discarded, or the licence gate ending the app), so
    /// OnClosing lets the next Close through instead of cancelling it again.
    /// </summary>
    private bool _closingConfirmed;
    private List<PhotoBox>? _frameClipboard = [];
    private MenuFlyout? _alignMenu = new() { Placement = Avalonia.Controls.PlacementMode.BottomEdgeAlignedLeft };
    public string? OpenOnStart { get; init; }

    private HashSet<string> _fontsOffered = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True only when the licence was accepted under offline grace; it appends the offline note to
    /// the licence pill and appears in the licence log line.
    /// </summary>
    private bool _offline;

    /// <summary>The full licence used when the licence check is skipped for a self-test.</summary>
    internal static StoredLicense SelfTestLicence() => new()
    {
        Key = "GALREVIK-SELFTEST",
        LicenseType = "full",
        Plan = "full",
        Unlimited = true,
    };

    public MainWindow()
    {
        InitializeComponent();

        // Settings must be loaded first, because the theme and the restored placement both read
        // from SettingsStore.Current.
        SettingsStore.Load();
        Themes.Apply(SettingsStore.Current.Theme);
        RestorePlacement();
        VersionText.Text = string.Format(Strings.T20Preview, ServiceHost.AppVersion);
        Spread.Status += text => RenderStatus.Text = string.Format(Strings.PrintRendererStatus, text);
        Strip.CollageChosen += GoTo;
        WireEditor();
        WireAlbumCommands();
        WireArt();
        WireCollageMenu();
        WireAdvanced();
        WireProofing();
        WireCover();
        WireMenus();
        WireSaving();
        WireGallery();
        WireViews();
        WirePlans();
        TopBar.SizeChanged += (_, _) => FitBar();
        MenuStrip.SizeChanged += (_, _) => FitBar();
        AttachMenu(LicenseButton, FillLicenseMenu);
        // The toast timer fires once per showing: each tick stops it and hides the toast.
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            Toast.IsVisible = false;
        };
        FillRecentList();
        UpdateOwnerChip();
        UpdateBar();

        // Dialogs and the licence check wait for Opened, when the window is on screen.
        // ArtLink_Received is attached before the check begins.
        Opened += async (_, _) =>
        {
            ArtLinks.Attach(ArtLink_Received);

            if (!SkipLicenseGate)
                await RunLicenseGateAsync();
            else
            {
                // The ??= keeps a licence already in LicenseState.Current and installs the
                // self-test licence only when none is set.
                LicenseState.Current ??= SelfTestLicence();
                UpdateLicenseButton();
                OpenStartAlbum();
                OpenLinkedDesign();
            }
        };
    }

    private void OpenStartAlbum()
    {
        // Does nothing when no start path was given or the file no longer exists.
        if (OpenOnStart is { } path && File.Exists(path)) OpenAlbum(path);
    }

    /// <summary>
    /// A later start handed this copy what it was asked to open: the window comes to the front and,
    /// once a licence is in place, the album opens after any unsaved work is settled.
    /// </summary>
    public async void ActivateFromOutside(string? path)
    {
        // A minimised window is restored before Activate so that it actually comes to the front.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // The window is still raised in these cases, but nothing opens for a null or missing path,
        // or while no licence is in place and the gate is not skipped.
        if (path is null || !File.Exists(path) || (LicenseState.Current is null && !SkipLicenseGate)) return;
        if (await ConfirmLeaveAsync()) OpenAlbum(path);
    }

    /// <summary>Loads the saved licence, checks it, and closes the app if it isn't valid. Runs before the album opens.</summary>
    private async Task RunLicenseGateAsync()
    {
        ShowBusy(Strings.CheckingYourLicense);

        // The legacy licence location is passed only on Windows; on other systems the store gets
        // null.
        var store = new LicenseStore(AppPaths.DataDir, OperatingSystem.IsWindows() ? AppPaths.LegacyLicensePath : null);
        var gate = new LicenseGate(new LicenseApiClient(), store);

        // A slow or dead network must not leave the window waiting: after 25 s we fall back to what
        // we know offline; the answer, if it arrives later, is ignored.
        var clock = Stopwatch.StartNew();
        GateResult result;
        try
        {
            // Task.Run keeps the check off the UI thread. WhenAny returns whichever task ends
            // first, so finished is true only when the check beats the 25 s delay.
            var check = Task.Run(() => gate.CheckAsync());
            var finished = await Task.WhenAny(check, Task.Delay(TimeSpan.FromSeconds(25))) == check;
            var decided = finished ? await check : gate.Offline();
            // On a timeout only an OfflineGrace verdict from gate.Offline() is kept. For example,
            // a check that would take 40 s loses the race; if the offline verdict is anything
            // else, the result becomes NeedsActivation with the no-answer message.
            if (!finished && decided is not { Outcome: GateOutcome.OfflineGrace })
                decided = new(GateOutcome.NeedsActivation, null, Strings.TheLicenseServerDidNotAnswerCheckTheInternet);
            result = decided;
        }
        catch (Exception ex)
        {
            // A check that throws falls back to gate.Offline(), and that outcome is used as it
            // stands, without the timeout rewrite.
            Log.Crash("license check", ex);
            result = gate.Offline();
        }
        Log.Note($"license check: {result.Outcome} after {clock.ElapsedMilliseconds} ms");

        // The busy overlay is hidden before any licence dialog can appear.
        HideBusy();

        switch (result.Outcome)
        {
            case GateOutcome.Valid or GateOutcome.OfflineGrace:
                // Valid and OfflineGrace both install the returned licence; only the grace case
                // marks the session offline.
                _offline = result.Outcome == GateOutcome.OfflineGrace;
                LicenseState.Current = result.License;
                break;
            case GateOutcome.GraceExpired:
                await InfoDialog.Show(this, Strings.LAYONLicense, result.Message ?? Strings.TheLicenseCouldNotBeChecked, InfoIllustration.None);
                // The flag is set before Close so OnClosing does not cancel the close to ask about
                // unsaved work.
                _closingConfirmed = true;
                Close();
                return;
            default:
                // Every outcome other than Valid, OfflineGrace and GraceExpired lands here; cancelling
                // activation returns null and closes the app.
                var license = await new ActivationWindow(gate, result.Message).ShowDialog<StoredLicense?>(this);
                if (license is null) { _closingConfirmed = true; Close(); return; }
                LicenseState.Current = license;
                break;
        }

        // Every outcome that does not close the app reaches this point, with a licence in
        // LicenseState.Current. The startup tail then runs as on the self-test path.
        Log.Note($"license: {LicenseState.Current?.LicenseType} (publisher={LicenseState.IsPublisher}, offline={_offline})");
        UpdateLicenseButton();
        FitBar();
        OpenStartAlbum();
        OpenLinkedDesign();
        // The three background checks are started without awaiting them, so the window stays
        // usable while they run.
        _ = ArtNewsAsync();
        _ = StartupUpdateCheckAsync();

        _ = StartupOfferCheckAsync();
    }

    private void UpdateLicenseButton()
    {
        var license = LicenseState.Current;
        // The licence pill is hidden with no licence; the rest of the method needs one.
        LicenseButton.IsVisible = license is not null;
        if (license is null) return;

        var credits = LicenseState.AlbumCredits;
        // Unlimited licences show Subscription or Licensed depending on the plan, and others show
        // their credit count, e.g. 3 credits picks the plural text. The offline note is appended
        // in either case.
        LicenseText.Text = (license.IsUnlimited
                 ? license.Plan == "subscription" ? Strings.Subscription : Strings.Licensed
                 : Language.Count(credits, Strings.AlbumCreditCountOne, Strings.AlbumCredits))
             + (_offline ? Strings.OfflineSummary : "");
        // The warning style applies only to a limited licence with no credits left.
        LicenseButton.Classes.Set("warning", !license.IsUnlimited && credits == 0);
        PaintOutButtons();
    }

    /// <summary>The licence box: what you're licensed for, masked key, refresh, manage, deactivate.</summary>
    private void FillLicenseMenu(ItemCollection items)
    {
        var license = LicenseState.Current;
        // With no licence the menu gets no items.
        if (license is null) return;

        // The first two entries are disabled, so they read as information lines rather than
        // commands.
        items.Add(new MenuItem
        {
            Header = (license.Email.Length > 0 ? string.Format(Strings.SignedInAs, license.Email) + " · " : "") + MaskKey(license.Key),
            IsEnabled = false,
        });
        items.Add(new MenuItem
        {
            Header = PlanName(license) + (LicenseState.IsPublisher ? " · ART publisher" : "")
                + " · " + DeviceIdentity.DeviceName,
            IsEnabled = false,
        });
        items.Add(new Separator());

        // The buying entry appears for limited licences and for subscriptions, but not for an
        // unlimited licence on any other plan.
        if (!license.IsUnlimited || license.Plan == "subscription")
        {
            var plans = new MenuItem { Header = Strings.BuyAlbumCreditsAPlanOrTheLicenceForLife };
            plans.Click += (_, _) => OpenBuyingPage();
            items.Add(plans);
        }

        var refresh = new MenuItem { Header = Strings.RefreshShowWhatIBought };
        refresh.Click += async (_, _) => await RefreshLicenseAsync();
        items.Add(refresh);

        items.Add(new Separator());

        var manage = new MenuItem { Header = Strings.ManageYourAccount };
        manage.Click += async (_, _) => await Launcher.LaunchUriAsync(new Uri("https://photo-albums.example/account/"));
        items.Add(manage);

        var deactivate = new MenuItem { Header = Strings.DeactivateThisComputer };
        deactivate.Click += async (_, _) => await DeactivateAsync();
        items.Add(deactivate);
        AddUpdateMenuItem(items);
    }

    /// <summary>
    /// Arms are tried in order. An unlimited subscription with an end date shows the paid-to date,
    /// and one without an end date shows plain Subscription. A limited subscription or a credits
    /// plan shows the credits left, and every other plan shows the full-licence text.
    /// </summary>
    private static string PlanName(StoredLicense license) => license.Plan switch
    {
        "subscription" when license.IsUnlimited && license.PlanEndsAt is { } end => string.Format(Strings.SubscriptionPaidTo, end.ToLocalTime()),
        "subscription" when license.IsUnlimited                                   => Strings.Subscription,
        "subscription" or "credits"                                               => Language.Count(license.AlbumCredits, Strings.AlbumCreditLeftOne, Strings.AlbumCreditLeftOther),
        _                                                                         => Strings.FullLicence,
    };

    private static string MaskKey(string key)
    {
        // Show the prefix and the last block, hide the middle.
        var groups = key.Split('-');
        // For example, "AAAA-BBBB-CCCC" becomes "AAAA-••••-CCCC" and "A-B-C-D" becomes
        // "A-••••-••••-D". Keys with fewer than three groups show a fixed masked text instead.
        return groups.Length >= 3
            ? string.Join("-", groups.Select((g, i) => i == 0 || i == groups.Length - 1 ? g : "••••"))
            : "GALREVIK-••••";
    }

    private async Task DeactivateAsync()
    {
        var license = LicenseState.Current;
        if (license is null) return;

        // Deactivating frees a device of the licence, so it is confirmed first.
        if (!await InfoDialog.Confirm(this, Strings.DeactivateThisComputer2, Strings.ThisFreesOneOfYourLicenseSDevicesSoYouCan,
            InfoIllustration.None, Strings.Deactivate, Strings.Keep, true)) return;

        // The saved licence is deleted only after the server confirms; on failure it stays and the
        // server message, or a fallback, is shown.
        var (ok, message) = await new LicenseApiClient().DeactivateAsync(license.Key);
        if (!ok) { await InfoDialog.Show(this, Strings.CouldnTDeactivate, message ?? Strings.TheServerDidNotAnswer, InfoIllustration.None); return; }

        new LicenseStore(AppPaths.DataDir, null).Delete();
        LicenseState.Current = null;
        // Close passes through OnClosing as usual, so unsaved album changes are still offered for
        // saving.
        Close();
    }

    /// <summary>Loads an album and shows its collages; reports a clear message if the file can't be read.</summary>
    public void OpenAlbum(string path)
    {
        try
        {
            // If AlbumSession.Open throws, ShowSession never runs and the previous album stays on
            // screen. The recent list and log are updated only after a successful show.
            ShowSession(AlbumSession.Open(path));
            RecentAlbums.Touch(path);
            FillRecentList();

            Log.Note($"opened {path}: {_session!.Project.Spreads.Count} collages, {_session.Project.Photos.Count} photos");
        }
        catch (Exception ex)
        {
            Log.Error($"could not open {path}", ex);
            ShowToast(string.Format(Strings.ThatAlbumCouldNotBeOpened, ex.Message));
        }
    }

    private void ShowSession(AlbumSession session)
    {
        _session = session;
        // Clearing the last-save time and the auto-save deadline keeps the save status of the
        // previous album from carrying over.
        _lastSavedLocal = _autoSaveDueUtc = null;
        _thumbnails = new ThumbnailService(session);
        _previews.Reset(session, _thumbnails);
        BridgeEditor(session);
        // After design texts are applied, this session's editor calls OfferMissingFonts.
        session.Editor.DesignTextsApplied += OfferMissingFonts;
        Spread.Editor = session.Editor;
        Spread.FileNameOf = id => session.Photo(id)?.FileName;

        // A simpler project never inherits the heavier mode from an earlier album.
        _advanced = false;
        Spread.Advanced = false;
        UpdateModeUi();

        // Each newly shown album starts at its first collage, with proof numbers switched off.
        _index = 0;
        StartPanel.IsVisible = false;
        EditorPanel.IsVisible = true;
        EditTools.IsVisible = true;
        PrintPreviewButton.IsVisible = true;
        CheckAlbumOutAsync();
        _statusWindow?.Close();
        _showProofNumbers = false;
        Spread.ProofNumbers = null;
        RefreshProofingLiveAsync();
        Gallery.Show(_session, _thumbnails);
        Strip.Show(_session, _thumbnails, _index);
        ApplyCollageView();
        ShowCurrent();

        // A design linked from ART is opened once the album shows.
        if (_linkedDesign is not null)
            Dispatcher.UIThread.Post(OpenLinkedDesign, DispatcherPriority.Background);
    }

    private void ShowCurrent()
    {
        // An album with no collages clears the spread view and updates only the bar.
        if (_session is null || _session.Project.Spreads.Count == 0)
        {
            Spread.Clear();
            UpdateBar();
            return;
        }

        // Clamping lets GoTo be called with any index; with 5 collages, 7 becomes 4 and -1 becomes
        // 0.
        _index = Math.Clamp(_index, 0, _session.Project.Spreads.Count - 1);
        Spread.QuickPhotos = _thumbnails;
        Spread.Show(_session.Project, _session.Project.Spreads[_index]);
        // The empty-page hint shows only for a collage with no items while the all-collages grid
        // is hidden.
        EmptyPageHint.IsVisible = _session.Project.Spreads[_index].Items.Count == 0 && !AllGrid.IsVisible;
        PlacePill(Spread.Display());
        UpdateNeighbours();
        PrefetchNeighbours();
        if (AllGrid.IsVisible) AllGrid.Highlight(_index);
        PaintMirrorButtons();
        RenderTimeline();
        Strip.Highlight(_index);
        UpdateBar();
        RefreshSidePanel();

        // Keep the proof numbers in step when you move to another collage.
        if (_showProofNumbers && CurrentSpread is { } current)
            Spread.ProofNumbers = ProofNumbersFor(current);
    }

    private void GoTo(int index)
    {
        _index = index;
        ShowCurrent();
    }

    /// <summary>Pulls the photos of the neighbouring collages off the disk while you still read this one.</summary>
    private void PrefetchNeighbours()
    {
        if (_session is null) return;
        var spreads = _session.Project.Spreads;
        var paths = _session.Project.Photos.ToDictionary(p => p.Id, p => p.Path);
        var wanted = new List<string>();
        // Candidates are the next, the previous and the one after next. At index 0 of 3 collages,
        // only indexes 1 and 2 contribute.
        foreach (var i in new[] { _index + 1, _index - 1, _index + 2 })
        {
            if (i < 0 || i >= spreads.Count) continue;
            // Hidden boxes, boxes without a photo, ids missing from the photo list and files not
            // on disk are all skipped.
            wanted.AddRange(spreads[i].Items
                .Where(b => !b.IsHidden && b.PhotoId is not null && paths.ContainsKey(b.PhotoId))
                .Select(b => paths[b.PhotoId!])
                .Where(File.Exists));
        }
        Spread.Prefetch(wanted);
    }

    private void UpdateBar()
    {
        var count = _session?.Project.Spreads.Count ?? 0;
        // The index is shown 1-based, so _index 2 of 5 collages reads as collage 3 of 5.
        CollageText.Text = count == 0 ? "" : string.Format(Strings.CollageOf, _index + 1, count);
        // Previous is disabled on the first collage and Next on the last, and both are disabled
        // when there are no collages.
        PreviousButton.IsEnabled = count > 0 && _index > 0;
        NextButton.IsEnabled = count > 0 && _index < count - 1;
        NavPill.IsVisible = count > 0;
        UndoButton.IsEnabled = _session?.Editor.History.CanUndo ?? false;
        RedoButton.IsEnabled = _session?.Editor.History.CanRedo ?? false;
        // The language and licence pills only measure once the bar lays out, which happens after this call:
        // hide whatever doesn't fit by then, and put it back once it measures again.
        Dispatcher.UIThread.Post(FitBar, DispatcherPriority.Background);
        UpdateSaveStatus();
        var missing = _session?.MissingPhotoCount ?? 0;
        FindPhotosButton.IsVisible = missing > 0;
        FindPhotosText.Text = string.Format(Strings.FindPhotosMissing, missing);
        UpdateProjectSummary();
        HeaderBar.IsVisible = _session is not null;
        // Without a session the title resets and the method returns before the album statistics,
        // which need a session.
        if (_session is null) { Title = "GALREVIK"; AlbumTitle.Text = AlbumSpec.Text = ""; return; }
        var dirty = _session.IsDirty ? "• " : "";
        Title = string.Format(Strings.LAYON2, dirty, _session.Name); AlbumTitle.Text = $"{dirty}{_session.Name}"; AlbumSpec.Text = Language.Count(count, Strings.CollageCountOne, Strings.CollageCountOther);

        // The unused count is derived from the used one; 40 photos with 25 in use report 15
        // unused.
        var usedCount = _session.CountUsage().Count;
        var total = _session.Project.Photos.Count;
        var picks = _session.Project.Photos.Count(p => p.Picked);
        GalleryStats.Text = total == 0
            ? Strings.NoPhotosYetAddSome
            : string.Format(Strings.GalleryStats, total, usedCount, total - usedCount)
              + (picks > 0 ? string.Format(Strings.GalleryStatsMarked, picks) : "");
        RefreshFilterBar();
    }

    /// <summary>
    /// Called when the user tries to leave the album. A dialog is shown only if there is something
    /// that will actually be saved. Returns <c>true</c> when leaving can proceed.
    /// </summary>
    private async Task<bool> ConfirmLeaveAsync()
    {
        // Leaving is allowed at once when there is no session, no unsaved change, or nothing that
        // can be saved.
        if (_session is not { IsDirty: true, CanSave: true }) return true;

        // _confirmingLeave stays raised only while the dialog is open; the finally block lowers it
        // even if the dialog throws.
        _confirmingLeave = true;
        InfoDialog.Choice choice;
        try
        {
            choice = await InfoDialog.Choose(this,
                string.Format(Strings.SaveChangesTo, _session!.Name),
                Strings.TheAlbumHasChangesThatAreNotSavedYet,
                Strings.Save, Strings.DonTSave);
        }
        finally
        {
            _confirmingLeave = false;
        }

        // Choosing Save lets leaving go on only if the save succeeds.
        return choice switch
        {
            InfoDialog.Choice.Primary => TrySave(),
            InfoDialog.Choice.Secondary => true,
            _ => false, // Cancel
        };
    }

    /// <summary>Saves the album. Returns <c>false</c> and shows a message if that fails.</summary>
    private bool TrySave(bool auto = false)
    {
        // With no session there is nothing to save, so this counts as success.
        if (_session is null) return true;

        try
        {
            _session.Save();
            _lastSavedLocal = DateTime.Now;
            _autoSaveDueUtc = null;
            RecentAlbums.Touch(_session.FilePath);
            UpdateBar();
            // Auto-saves stay silent; only user saves show the saved toast.
            if (!auto) ShowToast(string.Format(Strings.Saved2, Path.GetFileName(_session.FilePath)));
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("save failed", ex);
            // The error dialog is not awaited, so the caller gets false right away while the
            // message shows.
            _ = InfoDialog.Show(this, Strings.CouldNotSaveTheAlbum, ex.Message, InfoIllustration.None);
            return false;
        }
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        SavePlacement();
        // The window placement is saved on every close attempt, including cancelled ones. The
        // close goes through when already confirmed, when nothing changed, or when the album can't
        // be saved.
        if (_closingConfirmed || _session?.IsDirty != true || !_session.CanSave) return;

        // Cancel is set before the first await, because the close event reads it when the handler
        // yields there. After a confirmed leave, a second Close with the flag set passes through.
        e.Cancel = true;
        if (await ConfirmLeaveAsync())
        {
            _closingConfirmed = true;
            Close();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // Keyboard shortcuts for the things you'd reach for from the keyboard, not the menu.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            // Ctrl on Windows and Linux, Cmd on macOS.
            switch (e.Key)
            {
                // Shift+S is listed before plain S because the case arms are tried in order.
                case Key.S when e.KeyModifiers.HasFlag(KeyModifiers.Shift): SaveAs_Click(null, e); e.Handled = true; return;
                case Key.S: Save_Click(null, e); e.Handled = true; return;
                case Key.O: Open_Click(null, e); e.Handled = true; return;
                case Key.N: New_Click(null, e); e.Handled = true; return;
                // Export and print preview respond only while an album is open; without one the
                // keys fall through.
                case Key.E when _session is not null: _ = ExportAsync(); e.Handled = true; return;
                case Key.P when _session is not null && e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                    PrintPreview_Click(null, e); e.Handled = true; return;
            }

        // Without an album, or while typing in a text box, the remaining keys are left alone, so
        // the arrows keep moving the caret.
        if (_session is null || e.Source is TextBox) return;

        // P toggles the marks on photos; it only counts as handled when something was toggled.
        if (e.Key == Key.P && e.KeyModifiers == KeyModifiers.None && TogglePicks()) { e.Handled = true; return; }

        // The editor gets the key before collage navigation, so it can claim the arrows for its
        // own use.
        if (HandleEditorKey(e)) { e.Handled = true; return; }

        switch (e.Key)
        {
            case Key.PageUp or Key.Left:
                GoTo(Math.Max(0, _index - 1)); e.Handled = true; break;
            case Key.PageDown or Key.Right:
                GoTo(Math.Min(_session.Project.Spreads.Count - 1, _index + 1)); e.Handled = true; break;
            case Key.Home: GoTo(0); e.Handled = true; break;
            case Key.End: GoTo(_session.Project.Spreads.Count - 1); e.Handled = true; break;
        }
    }

    private void Previous_Click(object? sender, RoutedEventArgs e) => GoTo(Math.Max(0, _index - 1));
    /// <summary>
    /// With no session the count defaults to 1, so Next resolves to GoTo(0).
    /// </summary>
    private void Next_Click(object? sender, RoutedEventArgs e) => GoTo(Math.Min((_session?.Project.Spreads.Count ?? 1) - 1, _index + 1));
}
