using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Rendering;
using TalbeLor.Services.Licensing;
using TalbeLor.Services.Proofing;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow : Window
{
    // ---------- window placement ----------------------------------

    private void SavePlacement()
    {
        // Placement isn't saved when the license gate is skipped.
        if (SkipLicenseGate)
        {
            return;
        }

        TrackNormalPlacement();
        var settings = SettingsStore.Current;
        settings.MainWindowMaximized = WindowState == WindowState.Maximized;
        // Position and size are written only once both are known; the maximized flag is saved
        // every time.
        if (_normalPosition is { } position && _normalSize is { } size)
        {
            settings.MainWindowX = position.X;
            settings.MainWindowY = position.Y;
            settings.MainWindowWidth = size.Width;
            settings.MainWindowHeight = size.Height;
        }

        SettingsStore.Save();
    }

    // Proofing lives on this window, so it opens its store once and keeps it.
    private ProofingStore Proofing => _proofingStore ??= new ProofingStore(AppPaths.DataDir,
        OperatingSystem.IsWindows() ? Path.GetDirectoryName(AppPaths.LegacySettingsPath) : null);

    // The top bar holds the client's proofing stage, so say where it stands without
    // asking the server.
    private void UpdateProofBadge()
    {
        // The badge is hidden in advanced mode and with no album open.
        ProofBadge.IsVisible = _session is not null && !_advanced;
        if (_session is null)
        {
            return;
        }

        // Until the server has answered, the stage comes from the status saved in the project.
        var stage = _liveStage ?? ProofingOverview.StageFrom(_session.Project.Proofing?.Status, null);
        var (label, background, foreground, _) = ProofingOverview.Style(stage);
        ProofBadgeText.Text = stage == ProofStage.NotSent ? Strings.Proofing : label;
        if (stage == ProofStage.NotSent)
        {
            // With no stage, the styled colours are cleared so the badge falls back to its theme
            // look.
            ProofBadge.ClearValue(BackgroundProperty);
            ProofBadgeText.ClearValue(TextBlock.ForegroundProperty);
            return;
        }

        ProofBadge.Background = new SolidColorBrush(Color.Parse(background));
        ProofBadgeText.Foreground = new SolidColorBrush(Color.Parse(foreground));
    }

    private void WirePlans()
    {
        // Coming back from the buying page is what has just bought the album,
        // so look again then — without it a client pays and still can't proof.
        Activated += async (_, _) =>
        {
            // Only activations that come after the buying page was opened refresh the license; the
            // flag is cleared before awaiting so a second activation doesn't refresh twice.
            if (!_buyingOpened)
            {
                return;
            }

            _buyingOpened = false;
            await RefreshLicenseAsync();
        };
    }

    // Buying credits is nowhere else in the product — so its button is here, with

    // the one thing pressing it can save people from.
    private void Buy_Click(object? sender, RoutedEventArgs e) => OpenBuyingPage();

    private void PaintOutButtons()
    {
        // Export and Buy never show together: whether the album can go out decides which of the
        // two is visible.
        var open = _session is not null && !_advanced;
        var allowed = LicenseState.Unlimited || LicenseState.AlbumCredits > 0 || _albumOut;
        ExportButton.IsVisible = open && allowed;
        BuyButton.IsVisible = open && !allowed;
        ToolTip.SetTip(BuyButton, LicenseState.CreditsForSale
            ? Strings.NoAlbumCreditsLeftBuyCreditsAMonthlyPlanOr
            : Strings.NoAlbumCreditsLeftChooseAMonthlyPlanOr);
    }

    /// <summary>
    /// Runs with no album credits and no unlimited plan; _albumOut is what keeps Export showing for
    /// an album that already went out, and otherwise Buy shows in its place.
    /// </summary>
    private async Task CheckAlbumOutAsync()
    {
        // Always reset first: the previous album's result can be in flight when
        // this album opens, and a stale true must not keep these buttons enabled.
        _albumOut = false;
        PaintOutButtons();

        var session = _session;
        var license = LicenseState.Current;
        // There is nothing to look up when credits are still available or unlimited, or when there
        // is no album, no license, or no album id yet.
        if (LicenseState.Unlimited || LicenseState.AlbumCredits > 0
            || session is null || license is null || string.IsNullOrWhiteSpace(session.Project.AlbumId))
        {
            return;
        }

        var photos = await FingerprintAllAsync(session);
        var albumId = session.Project.AlbumId;
        // A receipt stored on this device is checked before the server, so an album that went out
        // before is known without the network.
        var out_ = new UnlockedAlbums(AppPaths.DataDir).Contains(license.Key, albumId, photos);
        if (!out_)
        {
            var answer = await AlbumUnlockClient.AskAsync(license.Key, albumId,
                AlbumIdentity.Collages(session.Project), photos, true);
            out_ = answer.Allowed;
            if (out_)
            {
                new UnlockedAlbums(AppPaths.DataDir).Add(license.Key, albumId, photos, answer.Receipt);
            }
        }

        // The last question can still be out when this album opens — an answer for

        // the previous album, or the answer this one's set-up just asked about.
        if (_session != session)
        {
            return;
        }

        _albumOut = out_;
        PaintOutButtons();
    }

    /// <summary>
    /// Lets the open album out, spending album credits if it needs them and the
    /// user agrees. False if it can't go out.
    /// </summary>
    private async Task<bool> LetAlbumOutAsync()
    {
        if (LicenseState.Unlimited)
        {
            return true;
        }

        var session = _session;
        var license = LicenseState.Current;
        if (session is null || license is null)
        {
            return false;
        }

        ShowBusy(Strings.CheckingThisAlbum);
        var photos = await FingerprintAllAsync(session);

        // The unlock is remembered against the album's identity, so this is the
        // moment it gets one, before anything is remembered against it.
        if (AlbumIdentity.EnsureId(session.Project))
        {
            session.MarkDirty();
        }

        var albumId = session.Project.AlbumId;
        var collages = AlbumIdentity.Collages(session.Project);
        var unlocked = new UnlockedAlbums(AppPaths.DataDir);
        // The last argument is true here and false on the second ask below, which is the one made
        // only after the user agrees to use credits; this first answer fills in Allowed, Needs and
        // the account's AlbumCredits.
        var answer = await AlbumUnlockClient.AskAsync(license.Key, albumId, collages, photos, true);
        HideBusy();

        // If the server can't be reached, an album that went out before needs no internet.
        if (answer.NetworkError)
        {
            // The stored receipt covers the album's photos too, so a changed set of photos needs
            // the server again.
            if (unlocked.Contains(license.Key, albumId, photos))
            {
                return true;
            }

            await InfoDialog.Show(this, Strings.ConnectToTheInternet,
                Strings.AlbumGoesOutFirstTimeNeedsInternet, InfoIllustration.None);
            return false;
        }

        if (answer.Error is { } refusal)
        {
            await InfoDialog.Show(this, Strings.ThisAlbumCanTGoOut, refusal, InfoIllustration.None);
            return false;
        }

        SetCredits(answer);

        if (answer.Allowed)
        {
            unlocked.Add(license.Key, albumId, photos, answer.Receipt);
            _albumOut = true;
            PaintOutButtons();
            return true;
        }

        // The server's count is what decides here — without asking it, this
        // could offer to spend a credit the account no longer has.
        if (answer.AlbumCredits < answer.Needs)
        {
            await OfferBuyingAsync(answer.Needs, collages);
            return false;
        }

        // A credit covers 30 collages, so a bigger album says why it takes more than one.
        var ours = Language.Count(answer.Needs, Strings.T1AlbumCredit, Strings.AlbumCredits);
        // The explanation is added only above 30 collages; at 30 or fewer it is an empty string,
        // so the message reads as a single-credit use.
        var bigger = collages > 30
            ? string.Format(Strings.ItHasCollagesACreditCovers, collages, 30) : "";
        if (!await InfoDialog.Confirm(this, Strings.UseAnAlbumCredit,
                string.Format(Strings.AlbumGoesOutUsesCredits, ours, bigger, answer.AlbumCredits),
                InfoIllustration.None, string.Format(Strings.Use, ours), Strings.NotNow))
        {
            return false;
        }

        ShowBusy(Strings.LettingTheAlbumOut);
        var second = await AlbumUnlockClient.AskAsync(license.Key, albumId, collages, photos, false);
        HideBusy();

        // Not allowed with no network error and no refusal means the count changed between the two
        // asks, so the fresh numbers are stored before buying is offered.
        if (!second.Allowed)
        {
            // No receipt remembered, so opening this album again asks about the credit again.
            if (second.NetworkError || second.Error is not null)
            {
                await InfoDialog.Show(this, Strings.TheAlbumCouldNotGoOut,
                    second.Error ?? Strings.TheServerDidNotAnswer, InfoIllustration.None);
            }
            else
            {
                SetCredits(second);
                await OfferBuyingAsync(second.Needs, collages);
            }

            return false;
        }

        SetCredits(second);
        unlocked.Add(license.Key, albumId, photos, second.Receipt);
        _albumOut = true;
        PaintOutButtons();
        ShowToast(string.Format(Strings.AlbumUnlockedCreditsLeft, Language.Count(second.AlbumCredits, Strings.AlbumCreditCountOne,
            Strings.AlbumCredits)));
        return true;
    }

    private async Task OfferBuyingAsync(int needs, int collages)
    {
        var what = needs == 1 ? Strings.AnAlbumCredit : string.Format(Strings.AlbumCreditsCollages, needs, collages);
        var why = LicenseState.CreditsForSale
            ? string.Format(Strings.LettingThisAlbumOutTakes, what)
            : Strings.LettingThisAlbumOutNeedsAPlan;
        if (await InfoDialog.Confirm(this, Strings.NoAlbumCreditsLeft, why,
                InfoIllustration.None, Strings.Buy, Strings.NotNow)) OpenBuyingPage();
    }

    private async void OpenBuyingPage()
    {
        // With no license, the page opens with an empty key.
        var key = LicenseState.Current?.Key ?? "";
        _buyingOpened = true;
        await Launcher.LaunchUriAsync(new Uri("https://albums.example/buy/#key=" + Uri.EscapeDataString(key)));
    }

    private async Task RefreshLicenseAsync()
    {
        var license = await new LicenseGate(
            new LicenseApiClient(), new LicenseStore(AppPaths.DataDir)).RefreshAsync();
        if (license is null)
        {
            // A failed refresh keeps the license that was already loaded.
            return;
        }

        LicenseState.Current = license;
        UpdateLicenseButton();
        await CheckAlbumOutAsync();
    }

    private void SetCredits(UnlockAnswer answer)
    {
        // Nothing is written or repainted when the server's numbers match the stored license, and
        // nothing happens at all when no license is loaded.
        if (LicenseState.Current is not { } license || (
                license.AlbumCredits == answer.AlbumCredits &&
                license.CreditsForSale == answer.CreditsForSale))
        {
            return;
        }

        license.AlbumCredits = answer.AlbumCredits;
        license.CreditsForSale = answer.CreditsForSale;
        new LicenseStore(AppPaths.DataDir).Save(license);
        UpdateLicenseButton();
    }

    #region proofing window

    // ---------- proofing window -------------------------------------

    // ---------- proofing badge --------------------------------------

    private void WireProofing() => AttachMenu(ProofBadge, FillProofMenu);

    /// <summary>
    /// The proofing badge's menu — "Send for client approval" when there's nothing
    /// to check, the client's status once there is, and the dashboard always. The
    /// photo numbers underneath are a proofing aid rather than a setting, so they
    /// sit here instead of in Settings.
    /// </summary>
    private void FillProofMenu(ItemCollection items)
    {
        var proofing = _session?.Project.Proofing;

        void Add(string header, Action run, bool enabled)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => run();
            items.Add(item);
        }

        Add(proofing is null
            ? Strings.SendForClientApproval
            : Strings.SendAgainForApproval, () => _ = SendForApprovalAsync(), _session != null);
        Add(Strings.ProofingStatus, ShowProofingStatus, proofing is not null);
        Add(Strings.ProofingDashboard, () => _ = OpenProofingDashboardAsync(), true);

        items.Add(new Separator());
        Add((_showProofNumbers ? "✓ " : "") + Strings.ShowClientPhotoNumbers,
            () => SetShowProofNumbers(!_showProofNumbers, null), true);
    }

    /// <summary>
    /// Settles the badge from the server: the stage that orders the client's
    /// pages, and anything done there (approved, changes made) that the device
    /// hasn't heard about.
    /// </summary>
    private async Task RefreshProofingLiveAsync()
    {
        // The last server stage is cleared first so the badge shows the stored status while the
        // request is out, and keeps showing it if the request fails.
        _liveStage = null;
        UpdateProofBadge();

        var proofing = _session?.Project.Proofing;
        // With no token the album was never sent, and a printed album is not asked about any more.
        if (proofing is null || string.IsNullOrEmpty(proofing.Token) || proofing.Status == "printed")
        {
            return;
        }

        if (Proofing.ApiKey is not { } apiKey)
        {
            return;
        }

        var opened = _session;
        var result = await new ProofingApiClient().GetStatusAsync(apiKey, proofing.Token);
        // If a different album was opened while the request was out, this answer belongs to the
        // old one and is dropped; a failed request leaves the badge on the stored status.
        if (_session != opened || result is not { Success: true, Data: { } status })
        {
            return;
        }

        _liveStage = ProofingOverview.StageFrom(status.Status, status.Spreads);
        // The local record only moves forward. A blank server status keeps the local one, and
        // Math.Max stops the revision going back, so a sync is saved only when something is
        // actually new.
        if ((!string.IsNullOrWhiteSpace(status.Status) && status.Status != proofing.Status)
            || status.Revision > proofing.Revision)
        {
            proofing.Status = string.IsNullOrWhiteSpace(status.Status) ? proofing.Status : status.Status;
            proofing.Revision = Math.Max(proofing.Revision, status.Revision);
            proofing.LastSyncedUtc = DateTime.UtcNow;
            SaveProofingChange();
        }

        UpdateProofBadge();
    }

    private async Task SendForApprovalAsync()
    {
        var session = _session;
        if (session is null)
        {
            return;
        }

        CommitPanels();

        // The album has to be let out before the link goes to the client, or the
        // client could approve before it's paid for.
        if (!await LetAlbumOutAsync())
        {
            return;
        }

        var form = new ProofingSendWindow(session.Project, Proofing);
        await form.ShowDialog(this);

        var sent = form.CreatedSession;
        // The form is modal, but the user could have switched albums through it; the new proofing
        // session is attached only to the album it was made for.
        if (sent is not null && _session == session)
        {
            session.Project.Proofing = sent;
            _liveStage = null;
            SaveProofingChange();
            UpdateProofBadge();
        }
    }

    /// <summary>
    /// The badge's answer about what the client has done, in its own window.
    /// One window at a time.
    /// </summary>
    private void ShowProofingStatus()
    {
        if (_session?.Project.Proofing is null)
        {
            return;
        }

        // Only one status window at a time: an open one is closed before the new one is made, and
        // its Closed handler clears the field.
        _statusWindow?.Close();
        // The window reads the project through a function, so it sees whichever album is open when
        // it asks instead of keeping the one it was opened on.
        var window = new ProofingStatusWindow(() => _session?.Project, Proofing);
        window.SessionChanged += () =>
        {
            SaveProofingChange();
            _liveStage = null;
            UpdateProofBadge();
        };
        window.ShowPhotosRequested += ShowProofPhotos;
        // The window's own Upload sends a corrected copy again, so it pays and
        // unlocks here just like sending from Proofing does.
        window.BeforeUpload = LetAlbumOutAsync;
        window.Closed += (_, _) => _statusWindow = null;
        _statusWindow = window;
        window.Show(this);
    }

    private async Task OpenProofingDashboardAsync()
    {
        // An album inserted at the front stays inside the 60 taken below even when the recent list
        // is longer.
        var albums = RecentAlbums.List().ToList();
        // The open album shows whether or not it's in the recent list — it
        // could be one they opened long ago.
        if (_session is { } current && !albums.Contains(current.FilePath, StringComparer.OrdinalIgnoreCase))
        {
            albums.Insert(0, current.FilePath);
        }

        var dashboard = new ProofingDashboardWindow(Proofing, albums.Take(60).ToList(),
            () => _session?.FilePath, () => _session?.Project);
        string? toOpen = null;
        dashboard.OpenRequested += path => toOpen = path;
        await dashboard.ShowDialog(this);

        // Choosing the album that is already open does nothing, and so does declining to leave the
        // current one.
        if (toOpen is { } path && !string.Equals(path, _session?.FilePath, StringComparison.OrdinalIgnoreCase)
            && await ConfirmLeaveAsync())
        {
            OpenAlbum(path);
        }
    }

    private void SaveProofingChange()
    {
        var session = _session;
        if (session is null)
        {
            return;
        }

        session.MarkDirty();
        if (session.CanSave)
        {
            // A failed save is only logged; the session was marked dirty first, so the change is
            // still there to save later.
            try { session.Save(); }
            catch (Exception e)
            {
                Log.Error("proofing save failed", e);
            }
        }

        UpdateBar();
    }

    /// <summary>
    /// Opens the spread the client changed and turns the proof numbers on, so the
    /// corrected page can be checked off against them.
    /// </summary>
    private void ShowProofPhotos(ProofNavigation target)
    {
        var session = _session;
        if (session is null)
        {
            return;
        }

        // Each spread's refs name it, so a corrected order leads here even when
        // the album has since moved that spread.
        var spreadId = session.Project.Proofing?.SpreadRefs is { } refs
            && refs.TryGetValue(target.Order, out var proofSpread) ? proofSpread.SpreadId : null;
        var spreadIndex = spreadId is null
            ? -1 : session.Project.Spreads.FindIndex(s => s.Id == spreadId);

        // Without a ref (an album that was never sent) the order is positional.
        if (spreadIndex < 0)
        {
            var exportedSpreads = ExportService.SelectSpreads(session.Project, new ExportOptions { IncludeBleed = false });
            // Order is 1-based. Order 3 picks the third exported spread, and an order outside
            // 1..Count leaves the view where it is but still turns the numbers on.
            spreadIndex = target.Order >= 1 && target.Order <= exportedSpreads.Count
                ? session.Project.Spreads.IndexOf(exportedSpreads[target.Order - 1]) : -1;
        }

        if (spreadIndex >= 0)
        {
            GoTo(spreadIndex);
        }

        SetShowProofNumbers(true, target.PhotoNumbers);
        Activate();
    }

    /// <summary>
    /// Shows or hides the photo numbers on the spread, with the photos to
    /// pick out marked. The setting isn't kept.
    /// </summary>
    private void SetShowProofNumbers(bool show, IReadOnlyList<int>? highlighted)
    {
        _showProofNumbers = show;
        // With nothing showing, the numbers are null and not kept, but the highlight is set either
        // way.
        Spread.ProofNumbers = show && CurrentSpread is { } spread ? ProofNumbersFor(spread) : null;
        Spread.HighlightedProofNumbers = highlighted;
    }

    private Dictionary<string, int> ProofNumbersFor(Spread spread)
    {
        // This is only called from SetShowProofNumbers while a spread is on screen.
        var project = _session!.Project;

        // For a sent album the boxes are numbered exactly as the proof numbered
        // them, so a client's "page 4, photo 2" and the spread on screen agree
        // once the photos move.
        if (project.Proofing?.SpreadRefs?.Values.FirstOrDefault(r => r.SpreadId == spread.Id) is { } recorded)
        {
            // Numbers follow where each box stood when the proof was sent: the first recorded box
            // id is 1, the second 2, and so on.
            return recorded.PhotoBoxIds
                .Select((id, i) => (Id: id, Number: i + 1)).ToDictionary(p => p.Id, p => p.Number);
        }

        return ProofPhotoNumbering.Number(spread, project.Album)
            .ToDictionary(p => p.BoxId, p => p.Number);
    }
    #endregion

    private async void ProofingDashboard_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await OpenProofingDashboardAsync();

    #region saving

    // ---------- save while working ----------------------------------

    // What the shortcut is called where the window is — ⌘ alone is nothing next to
    // "Ctrl+S" on every other screen the program has.
    private static string SaveKeys => OperatingSystem.IsMacOS() ? "⌘S" : "Ctrl+S";

    // A setting that isn't one of the choices falls back to five minutes.
    private static int AutoSaveMinutes =>
        AutoSaveIntervals.Contains(SettingsStore.Current.AutoSaveMinutes)
            ? SettingsStore.Current.AutoSaveMinutes : 5;

    private void WireSaving()
    {
        _autoSaveTimer.Tick += (_, _) => AutoSaveTick();

        // The pill is a control that wears menus, so it says what the window can
        // save and what autosave is set to — this is where anyone looks for it.
        AttachMenu(SaveStatusPill, items => Fill(items, SaveMenu()));

        // Whether a mouse button is held is tracked here, so autosave can tell
        // when the user is in the middle of a gesture.
        //
        // Handled here rather than overriding Window.OnPointerPressed: the canvas
        // claims the pointer for box gestures and handles the press itself, so an
        // override never ran at all.
        AddHandler(PointerPressedEvent, (_, _) => _pointerHeld = true, RoutingStrategies.Tunnel, true);
        AddHandler(PointerReleasedEvent, (_, _) => _pointerHeld = false, RoutingStrategies.Tunnel, true);
        AddHandler(PointerCaptureLostEvent, (_, _) => _pointerHeld = false, RoutingStrategies.Tunnel, true);
    }

    private IEnumerable<MenuEntry> SaveMenu()
    {
        yield return new MenuEntry(Strings.SaveNow, () => Save_Click(null, new RoutedEventArgs()),
            Gesture: new KeyGesture(Key.S, Cmd), Enabled: _session?.CanSave == true);
        yield return MenuEntry.Separator;
        yield return new MenuEntry(Strings.AutoSave, Enabled: false);   // a heading, not a command
        foreach (var entry in AutoSaveEntries()) { yield return entry; }
    }

    private IEnumerable<MenuEntry> AutoSaveEntries() =>
        AutoSaveIntervals.Select(minutes => new MenuEntry(AutoSaveLabel(minutes), () => SetAutoSave(minutes),
            Checked: minutes == AutoSaveMinutes));

    /// <summary>
    /// Zero or less means autosave is off.
    /// </summary>
    private static string AutoSaveLabel(int minutes) => minutes switch
    {
        <= 0 => Strings.OffManualSaveOnly,
        1 => Strings.Every1Minute,
        _ => string.Format(Strings.EveryMinutes, minutes),
    };

    private void SetAutoSave(int minutes)
    {
        SettingsStore.Current.AutoSaveMinutes = minutes;
        SettingsStore.Save();
        // The next due time is cleared and the timer stopped, so the old interval can't fire after
        // the change.
        _autoSaveDueUtc = null;
        _autoSaveTimer.Stop();

        UpdateSaveStatus();
        ShowToast(minutes > 0 ? string.Format(Strings.AutoSave2, AutoSaveLabel(minutes).ToLowerInvariant())
            : string.Format(Strings.AutoSaveOffSaveWith, SaveKeys));
    }
    #endregion
}
