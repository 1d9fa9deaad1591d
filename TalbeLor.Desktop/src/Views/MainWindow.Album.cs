/*
 * Handles the album side of the main window: creating, opening and saving album files, bringing
 * photos into the session's photo pool, relinking moved photos, the recent-albums list, the cover
 * commands, and fitting the top bar to the window width. Most handlers start by checking
 * `_session`, and `New_Click` and `Open_Click` call `ConfirmLeaveAsync` before anything can
 * replace it. `ImportAsync` is the shared import path for the buttons, the drag targets and the
 * cover editor. Long work runs behind the busy overlay via `ShowBusy`/`HideBusy`, and results are
 * reported through `ShowToast`. The fields `_session`, `_index` and `_thumbnails` are shared state
 * across these methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Editor;
using TalbeLor.Rendering;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow : Window
{
    private AlbumEditor? Editor => _session?.Editor;
    internal AlbumSession? Session => _session;

    /// <summary>
    /// Yields null when no album is open or `_index` is out of range. For example, `_index` of -1,
    /// or `_index` equal to `Spreads.Count`, both give null rather than throwing.
    /// </summary>
    private TalbeLor.Core.Models.Spread? CurrentSpread =>
        _session is { } session && _index >= 0 && _index < session.Project.Spreads.Count
            ? session.Project.Spreads[_index] : null;

    private async void New_Click(object? sender, RoutedEventArgs e)
    {
        // Leaving the current album must be confirmed before the new-album dialog opens; a null
        // result from the dialog means it was cancelled.
        if (!await ConfirmLeaveAsync()) return;
        var dialog = new NewAlbumWindow();
        var album = await dialog.ShowDialog<NewAlbum?>(this);
        if (album == null) return;
        try
        {
            ShowSession(AlbumSession.Create(album.FilePath, album.Project));
            // `RecentAlbums` is only touched after `ShowSession` succeeds, so a failed `Create`
            // leaves the recent list unchanged and goes to the error dialog instead.
            RecentAlbums.Touch(album.FilePath);
            FillRecentList();
            ShowToast(string.Format(Strings.AlbumCreatedNowAddPhotos, Path.GetFileName(album.FilePath)));
        }
        catch (Exception ex)
        {
            Log.Error("new album failed", ex);
            await InfoDialog.Show(this, Strings.CouldNotCreateTheAlbum, ex.Message);
        }
    }

    private async void Open_Click(object? sender, RoutedEventArgs e)
    {
        if (!await ConfirmLeaveAsync()) return;
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Strings.OpenALAYONAlbum,
            AllowMultiple = false,
            SuggestedStartLocation = await StartFolderAsync(),
            FileTypeFilter =
            [
                new FilePickerFileType(Strings.LAYONAlbum)
                {
                    Patterns = ["*.acalbum"]
                }
            ]
        });
        // A cancelled picker returns no items, and a storage item with no local path also opens
        // nothing.
        if (picked.Count > 0 && picked[0].TryGetLocalPath() is { } path) OpenAlbum(path);
    }

    private async Task<IStorageFolder?> StartFolderAsync()
    {
        // Returns null when no folder was remembered or it no longer exists, so the picker falls
        // back to its own starting place.
        var dir = SettingsStore.Current.LastFolder;
        if (dir != null && Directory.Exists(dir))
        {
            return await StorageProvider.TryGetFolderFromPathAsync(dir);
        }
        return null;
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless a session exists and reports `CanSave`.
        if (_session is { CanSave: true }) TrySave(false);
    }

    private async void SaveAs_Click(object? sender, RoutedEventArgs e)
    {
        if (_session is not { CanSave: true }) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Strings.SaveTheAlbumAs,
            SuggestedFileName = _session.Name + ".acalbum",
            DefaultExtension = "acalbum",
            SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(
                Path.GetDirectoryName(_session.FilePath)),
            FileTypeChoices =
            [
                new FilePickerFileType(Strings.LAYONAlbum) { Patterns = ["*.acalbum"] }
            ]
        });
        var path = file?.TryGetLocalPath();
        if (path == null) return;
        try
        {
            // The save happens before any bookkeeping, so an exception from `SaveAs` leaves
            // `_lastSavedLocal`, `_autoSaveDueUtc` and the recent list as they were.
            _session.SaveAs(path);
            _lastSavedLocal = DateTime.Now;
            // Clears `_autoSaveDueUtc` after a successful save to the new path.
            _autoSaveDueUtc = null;
            RecentAlbums.Touch(path);
            FillRecentList();
            UpdateBar();
            ShowToast(string.Format(Strings.SavedAs, Path.GetFileName(path)));
        }
        catch (Exception ex)
        {
            Log.Error("save as failed", ex);
            await InfoDialog.Show(this, Strings.CouldNotSaveTheAlbum, ex.Message);
        }
    }

    private async void AddPhotos_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Strings.AddPhotos2,
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType(Strings.Photos2)
                {
                    Patterns = ["*.jpg", "*.jpeg", "*.png"]
                }
            ]
        });
        // Picked files without a local path become null and are dropped by `OfType<string>`; an
        // empty list makes `ImportAsync` return at once.
        await ImportAsync(files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList());
    }

    private async void ImportFolder_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Strings.ImportThePhotosOfAFolder
        });
        // Folder paths go through the same `ImportAsync` path as single files.
        await ImportAsync(folders.Select(f => f.TryGetLocalPath()).OfType<string>().ToList());
    }

    /// <summary>加进图片池并后台读取。入口：相册视图按钮、页面视图拖图、照片格子拖图。</summary>
    public async Task ImportAsync(IReadOnlyList<string> paths)
    {
        // Returns before showing the overlay, so nothing flashes when there is no album or nothing
        // to add.
        if (_session == null || paths.Count == 0) return;
        ShowBusy(Strings.AddingPhotos);
        // `ShowBusy` sets the bar to indeterminate; it is switched back to determinate here so the
        // reported counts can fill it. A report of (3, 10) gives maximum 10, value 3 and the text
        // for 3 of 10.
        BusyProgress.IsIndeterminate = false;
        var progress = new Progress<(int Done, int Total)>(p =>
        {
            BusyProgress.Maximum = p.Total;
            BusyProgress.Value = p.Done;
            BusyText.Text = string.Format(Strings.ReadingOfPhotos, p.Done, p.Total);
        });
        PhotoImporter.Result result;
        try
        {
            result = await PhotoImporter.ImportAsync(_session, paths, progress);
        }
        finally
        {
            // The overlay is hidden even if the import throws.
            HideBusy();
        }
        if (result.Added > 0)
        {
            // The album is marked dirty and the gallery redrawn only when at least one photo was
            // really added.
            _session.MarkDirty();
            Gallery.Show(_session, _thumbnails);
        }
        UpdateBar();
        // The first matching arm wins. Added 0 with Skipped 2 gives the already-in-album text;
        // Added 0 with Skipped 0 gives the nothing-found text; Added 5 with Unreadable 1 gives the
        // partial text; Added 5 with Unreadable 0 gives the plain count.
        var message = result switch
        {
            { Added: 0, Skipped: > 0 } => Strings.ThosePhotosAreAlreadyInTheAlbum,
            { Added: 0 } => Strings.NoPhotosFoundThereJPGOrPNG,
            { Unreadable: > 0 } => string.Format(Strings.PhotosAddedCouldNotBeRead, result.Added, result.Unreadable),
            _ => string.Format(Strings.AddedToTheGallery, Language.Count(result.Added, Strings.PhotoCountOne, Strings.PhotoCountOther))
        };
        ShowToast(message);
    }

    private async void FindPhotos_Click(object? sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Strings.PickTheFolderThatHoldsThisAlbumSPhotos,
            AllowMultiple = false
        });
        if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } root) return;
        ShowBusy(Strings.LookingForThePhotos);
        // `Relink` runs on a pool thread under the overlay and returns how many photos it fixed.
        int fixedCount = await Task.Run(() => _session.Relink(root));
        HideBusy();
        // 换了物理文件，并排图的缓存必须全弃。
        _thumbnails = new ThumbnailService(_session);
        // The previews are reset with the new thumbnail service, and every view below is redrawn
        // against it.
        _previews.Reset(_session, _thumbnails);
        Gallery.Show(_session, _thumbnails);
        Strip.Show(_session, _thumbnails, _index);
        CollagesChanged();
        Spread.Refresh();
        UpdateBar();
        // A count of zero gets its own message instead of "found 0".
        ShowToast(fixedCount == 0
            ? Strings.NoMissingPhotosWereFoundInThatFolder
            : string.Format(Strings.FoundPhotos, fixedCount));
    }

    private void FillRecentList()
    {
        // The list is rebuilt from scratch each time, not updated in place.
        RecentList.Children.Clear();
        var list = RecentAlbums.List();
        // 只摆最近五本：别把卡片高度撑穿。
        foreach (string path in list.Take(5)) RecentList.Children.Add(RecentRow(path));
        // The empty hint depends on the full list count, not on the five rows shown.
        NoRecentHint.IsVisible = list.Count == 0;
        ShowRecentPanel(SettingsStore.Current.StartRecentExpanded);
    }

    /// <summary>
    /// 逐级垫底：先删称呼（控件下印着小字），再删说明词，留图标；塞不下就删「关于」。
    /// </summary>
    private void FitBar()
    {
        var labels = TopBar.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.Classes.Contains("barLabel")).ToList();
        var captions = TopBar.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.Classes.Contains("barCaption")).ToList();
        // Everything is made visible again before measuring, so a wider window can bring back
        // labels, captions and buttons that an earlier, narrower pass hid.
        foreach (var t in labels.Concat(captions)) t.IsVisible = true;
        foreach (var c in new Control[] { FindPhotos, AddCover, ReplacePhotos, AddText, PhotoCrop, AddFrame, AddMask, IrregularFrames, About }) c.IsVisible = true;

        // The steps run in this order, and the width is checked before each one, so hiding stops
        // as soon as the content fits. If the bar fits once the labels are gone, the captions and
        // every button stay visible.
        Action[] squeeze =
        [
            () => { foreach (var t in labels) t.IsVisible = false; },
            () => { foreach (var t in captions) t.IsVisible = false; },
            () => FindPhotos.IsVisible = false, () => AddCover.IsVisible = false,
            () => ReplacePhotos.IsVisible = false, () => AddText.IsVisible = false,
            () => PhotoCrop.IsVisible = false, () => AddFrame.IsVisible = false, () => AddMask.IsVisible = false, () => IrregularFrames.IsVisible = false,
            () => { About.IsVisible = false; About.Tag = Strings.CollapsedTag; }
        ];
        foreach (var step in squeeze)
        {
            if (BarContentWidth(TopBar) <= TopBar.Bounds.Width) break;
            step();
        }

        // The menu strip gets its own pass. `ProjectSummary` can only be shown when an album is
        // open; the items are then hidden in the order version, summary, owner until the strip
        // fits.
        VersionChip.IsVisible = OwnerChip.IsVisible = true;
        ProjectSummary.IsVisible = _session != null;
        foreach (var item in new Control[] { VersionChip, ProjectSummary, OwnerChip })
        {
            if (BarContentWidth(MenuStrip) <= MenuStrip.Bounds.Width) break;
            item.IsVisible = false;
        }
    }

    public void ShowProblem(Exception ex)
    {
        HideBusy();
        // Only the exception's type name reaches the toast.
        ShowToast(string.Format(Strings.SomethingWentWrongItWasWrittenToDiagnostics, ex.GetType().Name));
    }

    private void ShowBusy(string text)
    {
        BusyText.Text = text;
        BusyProgress.IsIndeterminate = true;
        BusyOverlay.IsVisible = true;
    }

    private void HideBusy() => BusyOverlay.IsVisible = false;

    private void ShowToast(string text)
    {
        ToastText.Text = text;
        Toast.IsVisible = true;
        // Stopping before starting restarts `_toastTimer`, so a new toast is not cut short by an
        // earlier one's countdown.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private void WireCover()
    {
        Strip.CoverCommand += command => CoverCommandAsync(command);
    }

    private async Task CoverCommandAsync(string command)
    {
        // Needs both a session and its editor. `CommitPanels` runs before any command is acted on,
        // and command strings other than "edit", "export" and "remove" do nothing.
        if (_session is not { } session || Editor is not { } editor) return;
        CommitPanels();
        switch (command)
        {
            case "edit":
                // Cover templates are kept under the app data folder in "cover-templates". The
                // editor gets callbacks to import a photo through `ImportOnePhotoAsync` and to
                // choose a background from the album's photos, with thumbnails from
                // `CoverThumbnailAsync`.
                var savePath = System.IO.Path.Combine(AppPaths.DataDir, "cover-templates");
                var result = await new CoverEditorWindow(session.Project, savePath,
                    async file => await ImportOnePhotoAsync(file),
                    async () => await new BackgroundPhotoWindow(session.Project.Photos,
                        photo => CoverThumbnailAsync(photo)).ShowDialog<BackgroundPhoto?>(this)).ShowDialog<Cover?>(this);
                if (result == null) break;
                // `Record` is called before the cover changes, as in the remove case, whose
                // confirmation says Ctrl+Z brings the cover back.
                editor.Record();
                editor.Project.Cover = result;
                // The all-zero `EditResult` keeps the current `_index` and is marked `structural`.
                AfterEdit(new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0, _index), structural: true);
                break;
            case "export":
                if (session.Project.Cover == null) break;
                // Export needs a cover, and `LetAlbumOutAsync` must return true before the picker
                // opens.
                if (!await LetAlbumOutAsync()) return;
                var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = Strings.ExportTheCover,
                    SuggestedFileName = ExportService.MakeFileSafe(session.Project.ProjectName) + "_cover.jpg",
                    DefaultExtension = "jpg",
                    FileTypeChoices =
                    [
                        new FilePickerFileType("JPG") { Patterns = ["*.jpg"] },
                        new FilePickerFileType("PNG") { Patterns = ["*.png"] }
                    ]
                });
                var path = file?.TryGetLocalPath();
                if (path == null) return;
                ShowBusy(Strings.ExportingTheCover);
                try
                {
                    var options = new ExportOptions { JpegQuality = 95 };
                    // The cover is rendered off the UI thread at JPEG quality 95; only the first
                    // warning, if any, is shown.
                    var exported = await Task.Run(() => new ExportService().ExportCoverToFile(session.Project, path, options));
                    HideBusy();
                    ShowToast(exported.Warnings.Count == 0
                        ? Strings.CoverExported
                        : string.Format(Strings.CoverExported2, exported.Warnings[0]));
                }
                catch (Exception ex)
                {
                    // The overlay is hidden on this failure path too, before the error dialog
                    // opens.
                    HideBusy();
                    Log.Error("cover export failed", ex);
                    await InfoDialog.Show(this, Strings.TheCoverCouldNotBeExported, ex.Message);
                }
                break;
            case "remove":
                // Because of `&&`, no confirmation is asked when there is no cover.
                if (session.Project.Cover != null
                    && await InfoDialog.Confirm(this, Strings.RemoveTheCover,
                        Strings.TheAlbumSCoverIsRemovedCtrlZBringsItBack, InfoIllustration.None, Strings.Remove, Strings.Cancel))
                {
                    editor.Record();
                    editor.Project.Cover = null;
                    AfterEdit(new EditResult(EditOutcome.Done, 0, 0, 0, 0, 0, 0, _index), structural: true);
                }
                break;
        }
    }

    /// <summary>把一张图塞进照片池（路径已在表里就用原来那张），返回它的 Id。</summary>
    private async Task<string?> ImportOnePhotoAsync(string path)
    {
        if (_session is not { } session) return null;
        // On Windows, paths compare case-insensitively, so "C:\A.jpg" and "c:\a.JPG" match;
        // elsewhere they must match exactly.
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        // A path already in the pool returns the existing Id without importing again.
        if (session.Project.Photos.FirstOrDefault(p => comparer.Equals(p.Path, path)) is { } existing) return existing.Id;
        await ImportAsync([path]);
        // After importing, the pool is searched again; null means the import did not add this
        // path.
        return session.Project.Photos.FirstOrDefault(p => comparer.Equals(p.Path, path))?.Id;
    }

    /// <summary>封面编辑器用的小图：走和照片墙同一份缩略图缓存。</summary>
    private async Task<Bitmap?> CoverThumbnailAsync(PhotoAsset photo)
    {
        // Returns null when there is no thumbnail service or no bytes for the photo; otherwise the
        // cached bytes are decoded into a `Bitmap`.
        if (_thumbnails is not { } thumbs || await thumbs.GetAsync(photo) is not { } bytes) return null;
        using var stream = new MemoryStream(bytes);
        return new Bitmap(stream);
    }
}
