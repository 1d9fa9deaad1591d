using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalbeLor.Core.Models;
using TalbeLor.Editor;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Rendering;
using TalbeLor.Services;
using TalbeLor.Services.Updates;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow : Window
{
    // ---------- Saving and auto-save ----------

    // The save status: green when saved, amber with a countdown while auto-save waits, red when auto-save
    // is off and there are changes, grey for a preview that is never saved.
    void UpdateSaveStatus()
    {
        SaveStatusPill.IsVisible = _session != null;
        if (_session == null) { _autoSaveTimer.Stop(); return; }
        if (_session is { IsDirty: true, CanSave: true } && AutoSaveMinutes > 0)
        {
            // ??= keeps the first due time, so repeated status refreshes while changes pile up
            // never push the auto-save further away; it is cleared only when the session becomes
            // clean, unsaveable or auto-save is turned off.
            _autoSaveDueUtc ??= DateTime.UtcNow.AddMinutes(AutoSaveMinutes);
            if (!_autoSaveTimer.IsEnabled) _autoSaveTimer.Start();
        }
        else
        {
            // Clearing the due time here means the next edit starts a fresh full interval rather
            // than saving at once on an old deadline.
            _autoSaveDueUtc = null;
            _autoSaveTimer.Stop();
        }

        string file = System.IO.Path.GetFileName(_session.FilePath);
        string word; string detail; string tip; Color led;
        if (!_session.CanSave)
        {
            word = Strings.Preview;
            detail = Strings.PlaceholderPhotosAreNeverSaved;
            led = IdleLed;
            tip = Strings.ThisSessionShowsPlaceholderPhotosSoItIsNever;
        }
        else if (!_session.IsDirty)
        {
            word = Strings.Saved;
            detail = AutoSaveMinutes > 0 ? string.Format(Strings.AutoSaveMin, AutoSaveMinutes) : Strings.AutoSaveOff;
            led = SavedLed;
            tip = string.Format(Strings.AllChangesAreSavedTo, file) + (_lastSavedLocal is { } saved ? string.Format(Strings.LastSavedAt, saved) : ".");
        }
        else if (AutoSaveMinutes <= 0)
        {
            word = Strings.UnsavedChanges;
            detail = string.Format(Strings.AutoSaveOff2, SaveKeys);
            led = UnsavedLed;
            tip = string.Format(Strings.ChangesToAreNotSavedAutoSaveIsOffPressToSave, file, SaveKeys);
        }
        else
        {
            word = Strings.Unsaved;
            detail = AutoSaveCountdown();
            led = PendingLed;
            tip = string.Format(Strings.ChangesToWillBeSavedAutomaticallyPressToSave, file, SaveKeys);
        }

        SaveStatusText.Text = word;
        SaveStatusDetail.Text = detail;
        SaveStatusLed.Fill = new SolidColorBrush(led);
        SaveStatusLed.Effect = new DropShadowEffect { Color = led, BlurRadius = 7, OffsetX = 0, OffsetY = 0, Opacity = 0.9 };
        ToolTip.SetTip(SaveStatusPill, tip + Strings.ClickToSaveNowOrChangeAutoSave);
    }

    // How long until the next auto-save, in whole minutes.
    string AutoSaveCountdown()
    {
        if (_autoSaveDueUtc is not { } due)
            return string.Format(Strings.AutoSaveMin, AutoSaveMinutes);
        TimeSpan left = due - DateTime.UtcNow;
        // Within the last five seconds the text already reads "saving", so the pill never shows
        // "in 0 min" while the tick catches up.
        if (left.TotalSeconds <= 5) return Strings.AutoSaving;
        // Below one minute but above five seconds, rounding up would still give 1, so this case
        // only fixes the wording.
        if (left.TotalMinutes < 1) return Strings.AutoSaveIn1Min;
        // Rounded up: 2.1 minutes left shows as 3, so the countdown never says less time than
        // remains.
        return string.Format(Strings.AutoSaveInMin, Math.Ceiling(left.TotalMinutes));
    }

    void AutoSaveTick()
    {
        // Any state in which auto-save cannot run just refreshes the pill, which also stops the
        // timer through UpdateSaveStatus.
        if (_session is not { IsDirty: true, CanSave: true } || AutoSaveMinutes <= 0 || _autoSaveDueUtc is not { } due)
        {
            UpdateSaveStatus();
            return;
        }
        // A save is held back while a pointer is down (a drag in progress) or the leave dialog is
        // open; the tick retries on its next run because the due time stays in the past.
        if (DateTime.UtcNow >= due && !_pointerHeld && !_confirmingLeave)
        {
            // The next deadline is set before saving, so a failed or slow save does not make every
            // following tick try again straight away.
            _autoSaveDueUtc = DateTime.UtcNow.AddMinutes(AutoSaveMinutes);
            // Panel edits are committed first so the save includes what is still being typed.
            CommitPanels();
            TrySave(auto: true);
            Log.Note("auto-saved " + _session.FilePath);
        }
        UpdateSaveStatus();
    }

    // ---------- Menus ----------

    IEnumerable<MenuEntry> ThemeEntries() => Themes.All.Select(palette => new MenuEntry(palette.Title,
        () => SetTheme(palette.Name), null, true, Themes.Current.Name == palette.Name));

    IEnumerable<MenuEntry> LanguageEntries() => Language.Available.Select(l => new MenuEntry(l.Name,
        () => _ = SetLanguageAsync(l.Code, l.Name), null, true, SettingsStore.Current.Language == l.Code));

    // Strings are read once at startup, so a new language takes a restart; we say so.
    async Task SetLanguageAsync(string code, string name)
    {
        // Choosing the language already in use does nothing: no save, no restart question.
        if (SettingsStore.Current.Language == code) return;
        SettingsStore.Current.Language = code;
        SettingsStore.Save();
        Log.Note("language: " + code + " from the next start");
        if (await InfoDialog.Confirm(this, Strings.LanguageMenu,
            string.Format(Strings.LanguageRestartQuestion, name), InfoIllustration.None, Strings.RestartNow, Strings.Later))
            await RestartAsync();
    }

    // Leaves the way Quit does (unsaved work waits), then starts a new copy and lets this one close.
    async Task RestartAsync()
    {
        // If the user cancels at the unsaved-work prompt, the restart is abandoned, but the
        // language choice is already stored.
        if (!await ConfirmLeaveAsync()) return;
        // Reopen whatever was open. Only a saved file can be reopened; a new, unsaved project
        // has nothing on disk yet, so it is not carried over.
        string? openFile = _session is { CanSave: true } carry && File.Exists(carry.FilePath) ? carry.FilePath : null;
        // When the new copy cannot be started, this one stays open and the user is told to restart
        // by hand.
        if (!AppRestart.Start(openFile))
        {
            await InfoDialog.Show(this, Strings.LanguageMenu,
                Strings.RestartByHand, InfoIllustration.None);
            return;
        }
        Log.Note("restarting for the new language" + (openFile == null ? "" : ", on " + openFile));
        // Set before shutting down so the closing handler does not ask about unsaved work a second
        // time.
        _closingConfirmed = true;
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
        else
            Close();
    }

    void SetTheme(string name)
    {
        Themes.Apply(name);
        SettingsStore.Current.Theme = name;
        SettingsStore.Save();
        // These parts paint their own colours, so they are repainted after the theme brushes
        // change.
        PaintMirrorButtons();
        RefreshFilterBar();
        Spread.InvalidateVisual();
    }

    // ---------- Collages: view options and right-click menu ----------

    void WireCollageMenu()
    {
        Spread.CollageMenuRequested += ShowCollageMenu;
    }

    // Edit this collage or export it, for print or for social media — opened by a right-click on it.
    void ShowCollageMenu()
    {
        if (CurrentSpread == null) return;
        var menu = new ContextMenu();
        MenuItem Item(string header, Action run)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => run();
            return item;
        }
        menu.ItemsSource = new Control[]
        {
            Item(Strings.EditThisCollage, () => EnterAdvanced(Spread.Selected)),
            new Separator(),
            Item(Strings.ExportThisCollagePrint, () => _ = ExportAsync(_index)),
            Item(Strings.ExportForSocialMediaBeta, () => _ = ExportForSocialAsync(_index)),
        };
        menu.Open(Spread);
    }

    async Task ExportForSocialAsync(int index)
    {
        // The index comes from the menu at the time it was opened; an index outside the album is
        // ignored.
        if (_session is not { } session || index < 0 || index >= session.Project.Spreads.Count) return;
        // Commits pending panel edits so the exported picture matches what is on screen.
        CommitPanels();
        var project = session.Project;
        var spread = project.Spreads[index];
        // A collage with no photos, texts or elements has nothing to render, so the user is told
        // instead.
        if (spread.Items.Count == 0 && spread.Texts.Count == 0 && spread.Elements.Count == 0)
        {
            await InfoDialog.Show(this, Strings.NothingToShareYet, string.Format(Strings.CollageIsEmpty, index + 1), InfoIllustration.None);
            return;
        }

        var settings = SettingsStore.Current;
        string studio = Proofing.Photographer().Name;
        // Stored layout and corner names that no longer parse fall back to the full-spread layout
        // and the bottom-right corner; the studio name falls back to the photographer, then to
        // empty.
        var remembered = new SocialExportChoice(
            Enum.TryParse(settings.SocialLayout, out SocialLayout layout) ? layout : SocialLayout.FullSpread,
            settings.SocialSigned, settings.SocialStudio ?? studio ?? "",
            Enum.TryParse(settings.SocialCorner, out SignatureCorner corner) ? corner : SignatureCorner.BottomRight);
        var choice = await new SocialExportWindow(project, spread, index + 1, remembered, GalrevikMark.Bitmap).ShowDialog<SocialExportChoice?>(this);
        if (choice == null) return;

        // The choices are remembered before the folder is picked, so they persist even if the
        // export is then cancelled.
        settings.SocialLayout = choice.Layout.ToString();
        settings.SocialSigned = choice.Signed;
        settings.SocialCorner = choice.Corner.ToString();
        settings.SocialStudio = choice.Studio;
        SettingsStore.Save();

        if (!await LetAlbumOutAsync()) return;
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            { Title = Strings.ChooseTheFolderForTheSocialMediaPictures });
        // A cancelled picker, or a folder with no local path, ends the export quietly.
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } folder) return;

        var files = await WriteSocialPicturesAsync(project, spread, index, choice, folder);
        // Null means the failure was already reported in WriteSocialPicturesAsync.
        if (files == null) return;
        string shown = string.Join(", ", files.Select(Path.GetFileName));
        string message = files.Count == 1
            ? string.Format(Strings.T2048PxOnItsLongSideIn, shown, folder)
            : string.Format(Strings.OnePerPage2048PxEachInPostThemInThisOrderThe, shown, folder);
        if (await InfoDialog.Confirm(this, Strings.ReadyToShare, message, InfoIllustration.None, Strings.ShowTheFiles, Strings.Close))
            RevealInFileManager(files[0]);
    }

    // Renders and writes the social pictures on a worker thread (the spread is cloned up front),
    // behind the busy curtain. Null means the export failed and was reported.
    async Task<List<string>?> WriteSocialPicturesAsync(AlbumProject project, Spread spread, int index,
        SocialExportChoice choice, string folder)
    {
        ShowBusy(Strings.PreparingThePictures);
        try
        {
            // The clone is rendered off the UI thread, so edits made meanwhile cannot change the
            // spread under the renderer.
            var copy = spread.Clone();
            var options = new SocialExportOptions(choice.Layout, choice.Signature, choice.Corner,
                choice.Signed ? GalrevikMark.Bitmap : null);
            string baseName = $"{ExportService.MakeFileSafe(project.ProjectName)}_collage-{index + 1:00}_social";
            var written = await Task.Run(() =>
            {
                // A private photo cache for this export is disposed with the task, so its memory
                // is released when rendering ends.
                using var photos = new PreviewPhotoCache(4096, 450L * 1024 * 1024);
                var pictures = SocialExport.Render(project, copy, options, new SpreadRenderer(photos));
                // The rendered pictures are disposed even when saving throws.
                try { return SocialExport.Save(pictures, folder, baseName); }
                finally { foreach (var picture in pictures) picture.Dispose(); }
            });
            Log.Note($"social export: collage {index + 1}, {choice.Layout}, {(choice.Signed ? "signed " + choice.Corner : "unsigned")} → {folder}");
            return written;
        }
        catch (Exception e)
        {
            Log.Error("social export failed", e);
            await InfoDialog.Show(this, Strings.TheExportFailed, e.Message, InfoIllustration.None);
            return null;
        }
        finally { HideBusy(); }
    }

    // ---------- Getting updates ----------

    UpdatePrefs UpdatePreferences => new(System.IO.Path.Combine(AppPaths.DataDir, "update-prefs.json"));

    // Runs once at startup, quietly: says nothing at all when there is nothing to say.
    // Store builds update themselves through the store, so they are not checked here.
    async Task StartupUpdateCheckAsync()
    {
        if (SkipLicenseGate) return;
        if (AppPaths.FromStore)
        {
            Log.Note("installed from the Microsoft Store (" + AppPaths.StorePackage + "): the Store updates it");
            return;
        }
        // The short delay lets the window finish opening before the network call.
        await Task.Delay(TimeSpan.FromSeconds(3));
        var (state, found) = await _updates.CheckAsync();
        Log.Note($"update check: {state}{(found == null ? "" : " → " + found.Version + (found.Forced ? " (required)" : ""))}");
        // A skipped version stays silent at startup unless it is required; the Help menu check
        // below ignores the skip list.
        if (found is null || (!found.Forced && string.Equals(found.Version, UpdatePreferences.SkippedVersion, StringComparison.OrdinalIgnoreCase)))
            return;
        await PresentUpdateAsync(found);
    }

    // Called from the Help menu, where they are looking for the answer themselves.
    async Task CheckForUpdatesAsync()
    {
        ShowBusy(Strings.CheckingForUpdates);
        var (state, found) = await _updates.CheckAsync();
        // Busy is hidden before any dialog, so the result is never shown behind the curtain.
        HideBusy();
        switch (state)
        {
            case UpdateCheck.UpToDate:
                await InfoDialog.Show(this, Strings.YouReUpToDate, string.Format(Strings.LAYONIsTheNewestVersion, ServiceHost.AppVersion), InfoIllustration.None);
                break;
            case UpdateCheck.Available when found != null:
                await PresentUpdateAsync(found);
                break;
            // Any other state, including Available with no update info, is reported as an
            // unreachable check.
            default:
                await InfoDialog.Show(this, Strings.CouldnTCheckForUpdates,
                    Strings.GetlayonComCouldNotBeReachedCheckTheInternet, InfoIllustration.None);
                break;
        }
    }

    // The dialog offers the three honest things, each with its own decision and its own consequence.
    async Task PresentUpdateAsync(UpdateInfo update)
    {
        var choice = await new UpdateAvailableWindow(update, ServiceHost.AppVersion).ShowDialog<UpdateChoice>(this);
        switch (choice)
        {
            case UpdateChoice.Download:
                // A missing download address falls back to the general downloads page.
                Ui.OpenUrl(string.IsNullOrWhiteSpace(update.DownloadUrl) ? "https://downloads.example" : update.DownloadUrl);
                // A required update closes the app once unsaved work is dealt with; if the user
                // cancels, the app stays open.
                if (update.Forced && await ConfirmLeaveAsync()) Close();
                break;
            case UpdateChoice.Skip:
                // Only a known version can be remembered as skipped; a required update that is
                // skipped with a version still only records the skip.
                if (!string.IsNullOrWhiteSpace(update.Version))
                {
                    UpdatePreferences.Skip(update.Version);
                    break;
                }
                if (update.Forced && await ConfirmLeaveAsync()) Close();
                break;
            default:
                // Later — or closed the window another way. A required build still ends the session.
                if (update.Forced && await ConfirmLeaveAsync()) Close();
                break;
        }
    }

    // Added after the core menus exist; store builds never ask about updates.
    void AddUpdateMenuItem(ItemCollection items)
    {
        if (AppPaths.FromStore) return;
        items.Add(new Separator());
        var check = new MenuItem { Header = Strings.CheckForUpdates };
        check.Click += async (_, _) => await CheckForUpdatesAsync();
        items.Add(check);
    }

    // ---------- Collage views ----------

    void WireViews()
    {
        string remembered = SettingsStore.Current.CollageView;
        // An unknown stored view name falls back to Strip.
        _view = remembered is "One" or "Strip" or "All" ? SettingsStore.Current.CollageView : "Strip";
        // The grid is never the "last single view", so opening a collage from the grid has a real
        // view to return to.
        _lastSingleView = _view == "All" ? "Strip" : _view;
        AllGrid.Columns = SettingsStore.Current.AllColumns;

        // The collage in the middle: a neighbour clicked, or dropped on — directly or as a new collage.
        Spread.NeighbourChosen += side => GoTo(Math.Clamp(_index + side, 0, Math.Max(0, _session?.Project.Spreads.Count - 1 ?? 0)));
        Spread.PhotosDroppedOnNeighbour += (side, ids) => _ = AddPhotosToSpreadAsync(_index + side, ids);
        // Dropping on the left inserts before the current collage, dropping on the right inserts
        // after it.
        Spread.PhotosDroppedBeside += (side, ids) => _ = InsertCollageWithPhotosAsync(side < 0 ? _index : _index + 1, ids);
        Spread.PlacedPhotoDroppedOnNeighbour += (side, boxId) => _ = MovePlacedPhotoAsync(boxId, _index + side, false);
        Spread.PlacedPhotoDroppedBeside += (side, boxId) => _ = MovePlacedPhotoAsync(boxId, side < 0 ? _index : _index + 1, true);
        Spread.AddCollageRequested += side =>
        {
            if (_session is null || Editor is not { } editor) return;
            AfterEdit(new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0,
                editor.AddEmptyCollage(side < 0 ? -1 : _session.Project.Spreads.Count - 1)), true, null, null);
        };
        Spread.CoverRequested += () => CoverCommandAsync("edit");

        // The grid: choose or open a collage, or drop photos on one.
        AllGrid.CollageChosen += GoTo;
        AllGrid.CollageOpened += index => { _index = index; SetCollageView(_lastSingleView); };
        AllGrid.PhotosDropped += (index, ids) => _ = AddPhotosToSpreadAsync(index, ids);

        // The columns slider of the grid; the chosen number is remembered.
        AllColumnsSlider.PropertyChanged += (_, e) =>
        {
            // _syncingColumns stops the programmatic sync below from being saved back as a user
            // choice.
            if (e.Property != Avalonia.Controls.Primitives.RangeBase.ValueProperty || _syncingColumns) return;
            int columns = (int)Math.Round(AllColumnsSlider.Value);
            // A value equal to the stored one is skipped, so the settings are not written again
            // for it.
            if (columns == SettingsStore.Current.AllColumns) return;
            SettingsStore.Current.AllColumns = columns;
            SettingsStore.Save();
            AllGrid.Columns = columns;
        };
    }

    void ViewOne_Click(object? sender, RoutedEventArgs e) => SetCollageView("One");
    void ViewStrip_Click(object? sender, RoutedEventArgs e) => SetCollageView("Strip");
    void ViewAll_Click(object? sender, RoutedEventArgs e) => SetCollageView("All");

    void SetCollageView(string view)
    {
        _view = view;
        if (view != "All") _lastSingleView = view;
        SettingsStore.Current.CollageView = view;
        SettingsStore.Save();
        ApplyCollageView();
        ShowCurrent();
    }

    // One, Strip or the grid of all collages; the grid is not shown while editing a collage.
    void ApplyCollageView()
    {
        bool hasAlbum = _session != null;
        // Without an album, or while editing one collage, the grid stays hidden whatever view is
        // chosen.
        bool grid = _view == "All" && !_advanced && hasAlbum;
        AllGrid.IsVisible = grid;
        Spread.IsVisible = !grid;

        // Neighbouring collages peek in only in the Strip view.
        Spread.PeekNeighbours = _view == "Strip";

        ViewPill.IsVisible = hasAlbum && !_advanced;
        ViewOneButton.Classes.Set("on", _view == "One");
        ViewStripButton.Classes.Set("on", _view == "Strip");
        ViewAllButton.Classes.Set("on", _view == "All");

        // The columns slider belongs to the grid and no other view.
        AllColumnsSlider.IsVisible = grid;
        // The album title row is hidden in the grid.
        if (AlbumTitle.Parent is Control row) row.IsVisible = !grid;

        if (grid && _session != null)
        {
            AllGrid.Show(_session, _previews, _index);
            // Set the slider to the columns the grid actually uses.
            Dispatcher.UIThread.Post(() =>
            {
                _syncingColumns = true;
                AllColumnsSlider.Value = AllGrid.ColumnsInUse;
                _syncingColumns = false;
            }, DispatcherPriority.Background);
        }
    }

    // Keeps the grid's cached thumbnails in step: one changed collage is forgotten and refreshed;
    // otherwise all are forgotten and the grid, when shown, is shown afresh.
    void CollagesChanged(int? onlyIndex = null)
    {
        // A single-collage refresh needs a valid index; anything else falls through to forgetting
        // every thumbnail.
        if (onlyIndex is int changed && _session is { } session && changed >= 0 && changed < session.Project.Spreads.Count)
        {
            _previews.Forget(session.Project.Spreads[changed].Id);
            if (AllGrid.IsVisible) AllGrid.Refresh(changed);
            return;
        }
        _previews.Forget();
        if (AllGrid.IsVisible && _session is { } refreshed) AllGrid.Show(refreshed, _previews, _index);
    }
}
