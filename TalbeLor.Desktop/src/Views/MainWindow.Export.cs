/*
 * Exports the open album from the main window. It commits pending panel edits and checks
 * LetAlbumOutAsync, then takes options from ExportWindow and a target from a file or folder
 * picker. It runs the matching ExportService method on a worker thread while a Progress callback
 * drives the busy bar. A failure is logged and shown in a dialog. On success a summary reports the
 * counts and warnings, and can reveal the output in the platform file manager.
 */
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Rendering;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow
{
    /// <summary>onlyCollage = open the export dialog on that one spread, limited to it;
    /// the suggested name is the file-safe project name.</summary>
    private async Task ExportAsync(int? onlyCollage = null)
    {
        // With no open session the call returns without any message.
        if (_session == null) return;
        // Runs before the project is read below, so whatever it commits goes into the export.
        CommitPanels();
        var project = _session.Project;
        if (project.Spreads.Count == 0)
        {
            await InfoDialog.Show(this, Strings.NothingToExport, Strings.ThisAlbumHasNoCollagesYet, InfoIllustration.None);
            return;
        }
        // A false result stops the export before the options dialog opens.
        if (!await LetAlbumOutAsync()) return;
        int spreads = project.Spreads.Count;
        // Example: onlyCollage 2 gives spread 3; with null and _index 0 it gives 1.
        int currentSpread = (onlyCollage ?? _index) + 1;   // 1-based, so "current" isn't a guess

        var dialog = new ExportWindow(spreads, currentSpread,
            hasCover: project.Cover != null,
            album: project.Album,
            currentOnly: onlyCollage.HasValue);
        var options = await dialog.ShowDialog<ExportOptions?>(this);
        // A null result means the dialog was dismissed without options.
        if (options == null) return;
        string mainName = ExportService.MakeFileSafe(project.ProjectName);

        string? target;
        if (options.Format == ExportFormat.Pdf)
        {
            var pdfPicked = await StorageProvider.SaveFilePickerAsync(
                new FilePickerSaveOptions
                {
                    Title = Strings.ExportTheAlbumAsAPDF,
                    SuggestedFileName = mainName + ".pdf",
                    DefaultExtension = "pdf",
                    FileTypeChoices = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } }
                });
            // TryGetLocalPath gives null for an item with no local path, and a null target ends
            // the export below.
            target = pdfPicked?.TryGetLocalPath();
        }
        else
        {
            var picked = await StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { Title = Strings.ChooseTheFolderForTheExportedFiles });
            // An empty list means the picker was cancelled.
            target = picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
        }
        if (target == null) return;

        ShowBusy(options.Format == ExportFormat.Pdf ? Strings.ExportingPDF : Strings.Exporting);
        BusyProgress.IsIndeterminate = false;
        // Progress captures the UI synchronization context here, so the callback may touch
        // controls while the export runs on the worker thread.
        var progress = new Progress<(int done, int total)>(p =>
        {
            // Math.Max keeps the maximum positive when total is 0. The text shows done + 1 capped
            // at total: done 3 of 5 reads spread 4 of 5, and done 5 reads 5 of 5.
            BusyProgress.Maximum = Math.Max(1, p.total);
            BusyProgress.Value = p.done;
            BusyText.Text = string.Format(Strings.RenderingSpreadOf, Math.Min(p.total, p.done + 1), p.total);
        });

        ExportResult result;
        try
        {
            var service = new ExportService();
            // Any format other than PDF, PNG or TIFF falls through to JPG.
            result = await Task.Run(() => options.Format switch
            {
                ExportFormat.Pdf => service.ExportToPdf(project, target, options, progress),
                ExportFormat.Png => service.ExportToPng(project, target, options, progress),
                ExportFormat.Tiff => service.ExportToTiff(project, target, options, progress),
                _ => service.ExportToJpg(project, target, options, progress),
            });
        }
        catch (Exception ex)
        {
            Log.Error("export failed", ex);
            // The busy overlay is hidden before the error dialog, so it doesn't stay over the
            // window.
            HideBusy();
            await InfoDialog.Show(this, Strings.TheExportFailed, ex.Message, InfoIllustration.None);
            return;
        }
        HideBusy();
        Log.Note($"export: {options.Format}, {result.ExportedSpreads} spreads{(result.CoverExported ? " + cover" : "")}, {result.Warnings.Count} warnings → {target}");

        await ShowExportSummaryAsync(result, options, target);
    }

    private async Task ShowExportSummaryAsync(ExportResult result, ExportOptions options, string target)
    {
        // Language.Count picks the singular or plural text for the spread count.
        string made = Language.Count(result.ExportedSpreads, Strings.SpreadCountOne, Strings.SpreadCountOther)
                     + (result.CoverExported ? Strings.PlusTheAlbumCover : "");
        string where = options.Format == ExportFormat.Pdf
            ? string.Format(Strings.In, made, Path.GetFileName(target))
            : string.Format(Strings.AsFilesIn, made, options.Format.ToString().ToUpperInvariant(), target);
        if (options.ApplyWatermark) where += Strings.ThisIsATrialLicenceTheFilesCarryTheLAYON;

        string details = "";
        if (result.Warnings.Count > 0)
        {
            // At most 12 warnings are listed; with 15, the last line reads as 3 more.
            details = Strings.WorthALook + string.Join("\n", result.Warnings.Take(12).Select(w => "• " + w));
            if (result.Warnings.Count > 12) details += string.Format(Strings.AndMore, result.Warnings.Count - 12);
        }
        bool show = await InfoDialog.Confirm(this, Strings.ExportFinished,
            where + details, InfoIllustration.None, confirmText: Strings.ShowTheFiles, cancelText: Strings.Close);
        // A PDF reveals the file itself. Other formats reveal the first written file, or the
        // folder when none were written.
        if (show) RevealInFileManager(options.Format == ExportFormat.Pdf
            ? target : result.Files.FirstOrDefault() ?? target);
    }

    private void RevealInFileManager(string path)
    {
        try
        {
            // On Windows and macOS an existing file is selected in the file manager, and other
            // paths are opened. Elsewhere xdg-open gets the folder itself or the file's directory.
            if (OperatingSystem.IsWindows())
                Process.Start("explorer.exe", File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\"");
            else if (OperatingSystem.IsMacOS())
                Process.Start("open", File.Exists(path) ? new[] { "-R", path } : new[] { path });
            else
                Process.Start("xdg-open", new[] { Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path });
        }
        catch (Exception ex)
        {
            // A failed launch is only logged; the user sees no dialog.
            Log.Error("could not show the files", ex);
        }
    }
}
