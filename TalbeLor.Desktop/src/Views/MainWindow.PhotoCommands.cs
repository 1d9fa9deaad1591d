/*
 * Photo commands for the main window: adding photos to a collage, arranging collages
 * chronologically after confirmation, and clearing the pick shortlist. Edits go through the
 * editor, and their results are passed to AfterEdit to update the view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using TalbeLor.Desktop.Controls;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Core.Models;
using TalbeLor.Editor;
using TalbeLor.Rendering;
using TalbeLor.Services.Art;
using System.Text.Json;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Computes the fingerprint on the thread pool but blocks the calling thread until the result
    /// is ready.
    /// </summary>
    private static string FingerprintInBackground(byte[] bytes)
        => System.Threading.Tasks.Task.Run(() => PhotoFingerprint.Of(bytes)).GetAwaiter().GetResult();

    async Task AddPhotosToSpreadAsync(int index, IReadOnlyList<string> ids)
    {
        // Returns silently if there is no session or editor, or if the index is outside the spread
        // list.
        if (_session is not { } session || Editor is not { } editor || index < 0 || index >= session.Project.Spreads.Count) return;
        var spread = session.Project.Spreads[index];
        var result = await RunEditAsync(spread, () => editor.AddPhotos(spread, ids), null, ids, null);
        // The result's Index is replaced by the target collage only when something changed.
        AfterEdit(result.Changed ? result with { Index = index } : result, false, ids, index);
    }

    async Task OfferChronologyAsync()
    {
        var editor = Editor;
        if (editor is null || !await InfoDialog.Confirm(this, Strings.ArrangeChronologicallyExperimental, Strings.ChronologicalHelp, InfoIllustration.ChronologyExperimental, Strings.Arrange, Strings.Cancel, false)) return;
        var result = editor.ArrangeChronologically();
        // When Describe yields a title and text pair, that message is shown and AfterEdit is
        // skipped.
        if (EditorMessages.Describe(result, null) is { } message)
        {
            await InfoDialog.Show(this, message.Item1, message.Item2, InfoIllustration.NoPhotosSelected);
            return;
        }
        // Index 0 sends the view to the first collage after regrouping.
        AfterEdit(result with { Index = 0 }, true, null, null);
    }

    async void UnmarkAll_Click(object? _, RoutedEventArgs __)
    {
        var picked = _session?.Project.Photos.Count(p => p.Picked) ?? 0;
        // Confirmation is asked only above ten picks: ten are cleared straight away, while eleven
        // prompt first.
        if (picked > 10 && !await InfoDialog.Confirm(this, string.Format(Strings.UnmarkAllPhotos, picked), Strings.TheShortlistIsClearedThePhotosStayInThe, InfoIllustration.None, Strings.UnmarkAll, Strings.Keep, true)) return;
        Gallery.ClearPicks();
    }
}
