using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Services;
using TalbeLor.Services.Licensing;
using TalbeLor.Services.Proofing;
using System;
using System.Collections.Generic;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow
{
    /// <summary>Recent albums for the menu; empty shows one "no recent albums" line.</summary>
    private IEnumerable<MenuEntry> RecentEntries()
    {
        var recent = RecentAlbums.List();
        if (recent.Count == 0)
        {
            // A disabled entry with no action, so the submenu never opens empty.
            yield return new MenuEntry(Strings.NoRecentAlbums,
                null, Enabled: false);
            yield break;
        }
        foreach (var path in recent)
        {
            yield return new MenuEntry(System.IO.Path.GetFileNameWithoutExtension(path),
                      () => { _ = OpenRecentAsync(path); },
                      Enabled: true, Tip: path);
        }
    }

    /// Open a recent file once any unsaved work is settled (save / discard / cancel).
    private async System.Threading.Tasks.Task OpenRecentAsync(string path)
    {
        // Opens only when the leave prompt reports it is fine to go on; a cancel leaves the
        // current album open.
        if (await ConfirmLeaveAsync()) OpenAlbum(path);
    }

    // Edit menu: undo/redo, then entering and leaving the single-collage editor.
    private IEnumerable<MenuEntry> EditMenu()
    {
        bool open = _session != null;
        // Undo and redo stay disabled when no album is open, because the null history reads as
        // false.
        yield return new MenuEntry(Strings.Undo, () => UndoRedo(undo: true), new KeyGesture(Key.Z, Cmd), Enabled: _session?.Editor.History.CanUndo ?? false);
        // macOS uses Shift+Cmd+Z for redo, while other systems use Cmd+Y.
        yield return new MenuEntry(Strings.Redo, () => UndoRedo(undo: false),
            OperatingSystem.IsMacOS() ? new KeyGesture(Key.Z, Cmd | KeyModifiers.Shift) : new KeyGesture(Key.Y, Cmd),
            Enabled: _session?.Editor.History.CanRedo ?? false);
        yield return MenuEntry.Separator;
        // Only available while an album is open and the single-collage editor is not already
        // active.
        yield return new MenuEntry(Strings.EditThisCollage, () => EnterAdvanced(Spread.Selected),
            Enabled: open && !_advanced, Tip: Strings.TheAdvancedEditorMoveResizeAndReframeThe);
        yield return new MenuEntry(Strings.BackToCollages, ExitAdvanced, new KeyGesture(Key.Escape), Enabled: _advanced);
    }

    // View menu: theme, language, print preview, layouts, guides, snap, zoom + fit.
    private IEnumerable<MenuEntry> ViewMenu()
    {
        bool open = _session != null;
        yield return new MenuEntry(Strings.Theme,
            null, Tip: Strings.TheInterfaceColoursThreeDarkThemesAndALight, Items: ThemeEntries);
        yield return new MenuEntry(Strings.LanguageMenu,
            null, Tip: Strings.LanguageMenuTip, Items: LanguageEntries);
        yield return MenuEntry.Separator;
        yield return new MenuEntry(Strings.PrintPreview, () => PrintPreview_Click(null, new RoutedEventArgs()),
            new KeyGesture(Key.P, Cmd | KeyModifiers.Shift), Enabled: open);
        yield return MenuEntry.Separator;
        // The strip and the timeline are two checked options for one view, so at most one is
        // ticked, and only while an album is open.
        yield return new MenuEntry(Strings.CollageStrip, () => ShowTimeline(false), Enabled: open, Checked: open && !_timelineShown,
            Tip: Strings.TheCollagesUnderThePageEachAsASmallPage);
        yield return new MenuEntry(Strings.Timeline, () => ShowTimeline(true), Enabled: open, Checked: open && _timelineShown,
            Tip: Strings.TheAlbumAsOneRunOfPhotosCutIntoCollages);
        yield return new MenuEntry(Strings.PhotoGalleryInItsOwnWindow, () => SplitGallery_Click(null, new RoutedEventArgs()),
            Enabled: open, Checked: _galleryWindow != null,
            Tip: Strings.ForASecondScreenTheGalleryInAWindowOfItsOwn);
        yield return new MenuEntry(Strings.OriginalFileNamesOnPhotos,
            null, Items: ViewMenuEntries);
        yield return new MenuEntry(Strings.PreviewQuality,
            null, Tip: Strings.HowSharpThePhotosAreOnScreenWhileYouEditThe,
            Items: PreviewQualityEntries);
        yield return MenuEntry.Separator;
        yield return new MenuEntry(Strings.BleedSafeZoneGuides, () => Guides_Click(null, new RoutedEventArgs()),
            Checked: Spread.ShowGuides,
            Tip: Strings.TheSafeMarginAndTheFoldOverTheCollageInThe);
        yield return new MenuEntry(Strings.SnapToGrid, () => Snap_Click(null, new RoutedEventArgs()),
            Checked: Spread.SnapToGrid,
            Tip: Strings.MovesAndResizesRoundToA10MmGridWhereNoMagnet);
        yield return MenuEntry.Separator;
        // The page-scale commands only work in the single collage page, so they are enabled in that page only.
        yield return new MenuEntry(Strings.ZoomIn, () => ZoomIn_Click(null, new RoutedEventArgs()),
            new KeyGesture(Key.OemPlus, Cmd), Enabled: _advanced);
        yield return new MenuEntry(Strings.ZoomOut, () => ZoomOut_Click(null, new RoutedEventArgs()),
            new KeyGesture(Key.OemMinus, Cmd), Enabled: _advanced);
        yield return new MenuEntry(Strings.FitTheCollageInView, () => ZoomFit_Click(null, new RoutedEventArgs()),
            new KeyGesture(Key.D0, Cmd), Enabled: _advanced);
    }

    /// The best of LAYON's preview sizes for a value (an exact match, else 1600 px) — keeps a
    /// hand-edited settings value from checking nothing in the menu.
    private static int PreviewQualityOf(int px)
        => Array.Exists(PreviewQualities, q => q.Item1 == px) ? px : 1600;

    // View → Preview quality — how sharp the photos are while editing. Applying one redecodes the
    // photos at once and remembers it.
    private IEnumerable<MenuEntry> PreviewQualityEntries()
    {
        foreach (var (px, name, why) in PreviewQualities)
            yield return new MenuEntry(string.Format(Strings.Px, name, px),
                () => SetPreviewQuality(px, name), Checked: Spread.PhotoDecodeWidth == px, Tip: why);
    }

    private void SetPreviewQuality(int px, string name)
    {
        // Saved first, then applied: setting the decode width is what redecodes the photos on
        // screen.
        SettingsStore.Current.PreviewQuality = px;
        SettingsStore.Save();
        Spread.PhotoDecodeWidth = px;
        ShowToast(string.Format(Strings.PreviewQualityThePhotosOnScreenAreDecodedAt,
          name, px));
    }

    // Template menu: layouts for this collage, saving it as a template, and the ART designs.
    private IEnumerable<MenuEntry> TemplateMenu()
    {
        // A collage with no items, or no current spread, disables the layout picker and
        // save-as-template.
        bool collage = CurrentSpread?.Items is { Count: > 0 };   // a collage with photos gets the layout picker
        yield return new MenuEntry(Strings.LayoutsForThisCollage2, () => { _ = BounceLayoutToCollageAsync(); },
            Enabled: collage);
        yield return new MenuEntry(Strings.SaveThisCollageAsMyTemplate, () => { _ = SaveOwnTemplateAsync(); },
            Enabled: collage);
        yield return MenuEntry.Separator;
        yield return new MenuEntry(Strings.BrowseARTDesigns, () => { _ = OpenArtGalleryAsync(); });
        yield return new MenuEntry(Strings.WholeAlbumMockUps, () => { _ = OpenArtGalleryAsync(albums: true); },
            Tip: Strings.LayOutTheWholeAlbumFromAnARTMockUpThenDrag);
        // Publishing is for publishers only; everyone else gets just the browsing items.
        if (LicenseState.IsPublisher)
        {
            yield return MenuEntry.Separator;
            yield return new MenuEntry(Strings.PublishThisCollageToART2, () => { _ = PublishCollageAsync(); },
                Enabled: collage);
            yield return new MenuEntry(Strings.PublishThisAlbumToARTAsAMockUp, () => { _ = PublishToArtAsync(); },
                Enabled: _session != null);
        }
    }

    // Proofing menu: build a shareable page of a whole album so a client can comment per spread.
    private IEnumerable<MenuEntry> ProofingMenu()
    {
        // A proof already lives in the file (or was sent this session) → it becomes "send again".
        bool sent = _session?.Project.Proofing != null;
        yield return new MenuEntry(sent ? Strings.SendAgainForApproval : Strings.SendForClientApproval,
            () => { _ = SendForApprovalAsync(); }, Enabled: _session != null);
        // Status has nothing to show until a proof exists for this album.
        yield return new MenuEntry(Strings.ProofingStatus, ShowProofingStatus,
            Enabled: sent);
        yield return new MenuEntry(Strings.ShowClientPhotoNumbers,
            () => SetShowProofNumbers(!_showProofNumbers, null), Enabled: _session != null,
            Checked: _showProofNumbers,
            Tip: Strings.TheNumberEachPhotoHasOnTheClientSReviewPage);
        yield return MenuEntry.Separator;
        yield return new MenuEntry(Strings.ProofingDashboard, () => { _ = OpenProofingDashboardAsync(); },
            Tip: Strings.WhereEveryAlbumSClientReviewStands); // one tab, every album's review
    }

    // Help menu: the video tutorials, support, diagnostics, licence, updates and About.
    private IEnumerable<MenuEntry> HelpMenu()
    {
        yield return new MenuEntry(Strings.VideoTutorialsYouTube, () => Ui.OpenUrl(TutorialsUrl));
        yield return new MenuEntry(Strings.ReportAProblem, () => { _ = ReportProblemAsync(); },
            Tip: Strings.WriteToTheLAYONTeamYourVersionSystemAnd);
        yield return new MenuEntry(Strings.OpenDiagnosticsLog, () => { _ = OpenDiagnosticsLogAsync(); },
            Tip: Strings.WhatLAYONNotedErrorsIncludedToLookAtOrToSend);
        yield return MenuEntry.Separator;
        yield return new MenuEntry(Strings.LicenseAccount, ShowLicenseMenu);
        // The Store owns the single-app update, so the item steps aside there.
        if (!AppPaths.FromStore)
            yield return new MenuEntry(Strings.CheckForUpdates, () => { _ = CheckForUpdatesAsync(); });
        // macOS puts About under the app menu; on Windows the app menu doesn't exist, so keep it here.
        if (!OperatingSystem.IsMacOS())
        {
            yield return MenuEntry.Separator;
            yield return new MenuEntry(Strings.AboutGALREVIK2, () => { _ = ShowAboutAsync(); });
        }
    }

    private async System.Threading.Tasks.Task ShowAboutAsync()
        => await InfoDialog.Show(this, Strings.AboutGALREVIK,
            string.Format(Strings.LAYON20PreviewVersionProfessionalAlbumDesign,
                ServiceHost.AppVersion, ServiceHost.OsInfo), InfoIllustration.None);

    private async System.Threading.Tasks.Task ReportProblemAsync()
    {
        var (mail, name) = Proofing.Photographer();
        if (await new SupportTicketWindow(name, mail).ShowDialog<bool>(this))
            await InfoDialog.Show(this, Strings.MessageSent,
                Strings.ThanksYourMessageReachedOurTeamWeLlReplyTo, InfoIllustration.None);
    }

    /// Help → Open diagnostics log: LAYON's own log file. Opens in the default text viewer,
    /// the log folder if that fails.
    private async System.Threading.Tasks.Task OpenDiagnosticsLogAsync()
    {
        try
        {
            // A log that has not been written yet gets one placeholder line, so the viewer opens
            // an existing file instead of failing.
            if (!System.IO.File.Exists(Log.FilePath))
                System.IO.File.WriteAllText(Log.FilePath, "(no diagnostics recorded yet)" + System.Environment.NewLine);
            // If no app takes the file, the log is shown in the file manager instead.
            if (!await Launcher.LaunchFileInfoAsync(new System.IO.FileInfo(Log.FilePath)))
                RevealInFileManager(Log.FilePath);
        }
        catch (Exception ex)
        {
            Log.Error("open diagnostics log", ex);
            ShowToast(string.Format(Strings.TheDiagnosticsLogCouldNotBeOpened, Log.FilePath));
        }
    }

    // ---- License ---------------------------------------------------------------------------------

    /// The licence control: with a licence, its details and the account door;
    /// without one, straight to the shop.
    private void ShowLicenseMenu()
    {
        // A visible licence button means a licence is present, so its menu opens. Otherwise the
        // account page opens in the browser.
        if (LicenseButton.IsVisible) ShowMenu(LicenseButton, FillLicenseMenu);
        else Ui.OpenUrl("https://store.example/account/");
    }

    // ---- videotutorialer (via the menu bar's Help) ------------------------------------------------

    private void Tutorials_Click(object sender, RoutedEventArgs e)
        => Ui.OpenUrl(TutorialsUrl);

    // One-click visual redesign.
    private void Redesign_Click(object sender, RoutedEventArgs e) => RedesignAlbumAsync();

    // Chronological rebuild of the album.
    private void Chronological_Click(object sender, RoutedEventArgs e) => OfferChronologyAsync();

    // The project summary: page size, DPI, bleed and safe margin of the open album.
    private void UpdateProjectSummary()
    {
        // With no album open, the summary is cleared instead of showing stale values.
        if (_session == null) { ProjectSummary.Text = ""; return; }
        var a = _session.Project.Album;
        ProjectSummary.Text = string.Format(Strings.MmPageDPIBleedMmSafeMarginMm,
            a.PageWidthMm, a.PageHeightMm, a.Dpi, a.BleedMm, a.SafeMarginMm);
    }

    // ---- start page content: start (every launch) + recent albums (on demand) --------------------

    /// Whose copy this is, at a glance: the photographer's name (or e-mail), or — until they've
    /// set one — a muted prompt to set it.
    private void UpdateOwnerChip()
    {
        var (mail, studioName) = Proofing.Photographer();
        // Prefers the studio name, then the e-mail. Whitespace-only values count as unset, and
        // both are trimmed.
        string name = !string.IsNullOrWhiteSpace(studioName) ? studioName.Trim()
                    : !string.IsNullOrWhiteSpace(mail) ? mail.Trim() : null;
        OwnerChipText.Text = name ?? Strings.YourStudioName;
        // The dimmed placeholder tells apart "not set yet" from a real name.
        OwnerChipText.Opacity = name == null ? 0.6 : 1d;
        ToolTip.SetTip(OwnerChip, name == null
            ? Strings.ClickToPutYourStudioSNameOnThisCopyItIsAlso
            : string.Format(Strings.ThisCopyOfLAYONAndTheAlbumsYouSendForClient,
                name));
    }

    // Asks for the studio name and remembers it with the photographer's e-mail.
    private async void OwnerChip_Click(object sender, RoutedEventArgs e)
    {
        var (mail, studioName) = Proofing.Photographer();
        var name = await new TextPromptWindow(Strings.YourStudioName,
            Strings.TheNameOnThisCopyOfLAYONYourClientsSeeItToo, studioName ?? "",
            Strings.Save).ShowDialog<string>(this);
        // A null result means the dialog was cancelled, so nothing is saved. An empty or
        // whitespace answer is still saved, as a cleared name.
        if (name == null) return;
        // Keeps the existing e-mail and replaces only the name. A blank entry is stored as null,
        // so the chip goes back to the prompt.
        Proofing.RememberPhotographer(mail, string.IsNullOrWhiteSpace(name) ? null : name.Trim());
        UpdateOwnerChip();
    }

    /// Start page: the list is shown unless the user closed it last time (Settings carries that from
    /// session to session).
    private void RecentToggle_Click(object sender, RoutedEventArgs e)
    {
        var settings = SettingsStore.Current;
        // The new state is the opposite of what is visible now, so the click toggles. It is saved
        // before the panel changes, so the choice carries to the next launch.
        settings.StartRecentExpanded = !RecentPanel.IsVisible;
        SettingsStore.Save();
        ShowRecentPanel(settings.StartRecentExpanded);
    }

    /// Recent list + its toggle follow the setting (button label names the action, its arrow the state).
    private void ShowRecentPanel(bool expanded)
    {
        RecentPanel.IsVisible = expanded;
        RecentToggleText.Text  = expanded ? Strings.HideRecentAlbums : Strings.RecentAlbums;
        RecentToggleArrow.Text = expanded ? "▴" : "▾";
    }

    /// One recent project as a row button: name (semibold), folder (muted, trimmed), and — once its review
    /// progress has been read off the file in the background — its state chip.
    private Button RecentRow(string path)
    {
        var name = new TextBlock
        {
            Text = System.IO.Path.GetFileNameWithoutExtension(path),
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var dock = new DockPanel { Children =
        {
            new StackPanel
            {
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Children =
                {
                    name,
                    new TextBlock
                    {
                        Text = System.IO.Path.GetDirectoryName(path),
                        Classes = { "muted" }, FontSize = 11, FontWeight = FontWeight.Normal,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    }
                }
            }
        } };
        var row = new Button
        {
            Classes = { "bar" },
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            Height = 46,
            Padding = new Avalonia.Thickness(14, 0),
            Content = dock
        };
        ToolTip.SetTip(row, path);
        row.Click += (_, _) => _ = OpenRecentAsync(path);

        // The expensive part — reading the proof — runs off the UI thread and
        // decorates the row once it lands.
        System.Threading.Tasks.Task.Run(() =>
        {
            // Runs on a pool thread for every row, so nothing here may touch controls; only the
            // posted callback below changes the UI.
            var entry = ProofingOverview.Read(path);
            // Controls are only touched on the UI thread. The row may already be off screen by
            // then, and the update still lands harmlessly on the detached controls.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The album's name inside the file, when it has one.
                if (!string.IsNullOrWhiteSpace(entry.Title)) name.Text = entry.Title;
                // Only albums that carry a review session get a state chip; others stay as name
                // and folder.
                if (entry.HasSession)
                {
                    var (text, background, foreground, _) = ProofingOverview.Style(entry.Stage);
                    var chip = Ui.Chip(text, background, foreground);
                    chip.Margin = new Avalonia.Thickness(10, 0, 0, 0);
                    chip.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
                    DockPanel.SetDock(chip, Dock.Right);
                    // Inserted at index 0 and docked right so the chip claims the right edge
                    // first; the name stack, as the last child, fills what is left and trims with
                    // an ellipsis.
                    dock.Children.Insert(0, chip);
                }
            });
        });
        return row;
    }

    // ---- check for a current offer on start ----------------------------------------------------------

    private async System.Threading.Tasks.Task StartupOfferCheckAsync()
    {
        // Returns before the delay, so in this mode the offer fetch never starts.
        if (SkipLicenseGate) return;                 // test mode: no background network call behind a screenshot
        // Eight seconds lets the main page draw and settle before the network check starts.
        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(8));  // master page first, the fetch behind it
        await CheckOfferAsync();
    }
}
