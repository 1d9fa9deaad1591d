using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow
{
    private void WireGallery()
    {
        GalleryHeader.SizeChanged += (_, _) => FitGalleryHeader();
        // Photos are reloaded every time the window gains focus, so files changed elsewhere are
        // picked up.
        Activated += async (_, _) => await ReloadPhotosAsync(onlyIfStale: false);
        BuildFilterBar();
        // Clamp to the dock cap: a larger saved size would otherwise push the rows
        // past the space and clip the top one.
        ThumbnailSizeSlider.Value = Math.Clamp(SettingsStore.Current.GalleryThumbnailSize,
            ThumbnailSizeSlider.Minimum, DockedMaxThumbnail);
        // Read back from the slider so the gallery gets the clamped value, not the saved one.
        Gallery.ThumbnailSize = ThumbnailSizeSlider.Value;
        Gallery.ActualShape = SettingsStore.Current.GalleryActualShape;
        PaintViewButtons();
        ThumbnailSizeSlider.PropertyChanged += (_, e) =>
        {
            if (e.Property != RangeBase.ValueProperty) return;
            Gallery.ThumbnailSize = ThumbnailSizeSlider.Value;
            // Restarting the timer on every change saves the size only once the slider has
            // settled.
            _sizeSave.Stop();
            _sizeSave.Start();
        };
        _sizeSave.Tick += (_, _) =>
        {
            // The timer is stopped in its own tick so the settings file is written once per pause,
            // not repeatedly.
            _sizeSave.Stop();
            SettingsStore.Current.GalleryThumbnailSize = ThumbnailSizeSlider.Value;
            SettingsStore.Save();
        };
        GallerySearchBox.TextChanged += async (_, _) =>
        {
            // Each keystroke takes a new generation; only the handler whose generation is still
            // current after the delay applies the filter.
            int generation = ++_searchGeneration;
            await Task.Delay(140);             // coalesce keystrokes without a System.Timers lifecycle
            if (generation == _searchGeneration) Gallery.NameFilter = GallerySearchBox.Text ?? "";
        };
        // Tunnel routing with handledEventsToo sees every press, even those controls mark handled.
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (e.Source is not Visual v) return;
            // Presses in the gallery, menu strip or header bar keep the selection, so menu actions
            // still have one to act on.
            bool inside = v.GetSelfAndVisualAncestors().Any(a =>
                a == GalleryHost || a == MenuStrip || a == HeaderBar);
            if (!inside) Gallery.ClearSelection();   // a click elsewhere in the window deselects too
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Tunnelling catches Escape before the text box can handle it.
        GallerySearchBox.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape)
            {
                ClearSearch();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);                         // Esc clears the search
        Gallery.ViewChanged += RefreshFilterBar;
        Gallery.PicksChanged += () => { _session?.MarkDirty(); UpdateBar(); };
        Gallery.PreviewRequested += ShowPhotoPreview;        // Inspect opens the preview window
        Gallery.FilesDropped += async paths => await ImportAsync(paths);      // drop files/folders into the gallery
    }

    /// <summary>
    /// Hides the header's fold texts rank by rank until the header's children fit its
    /// width; they come back the moment there is room again.
    ///
    /// <para>"Has room" is decided by <em>measuring</em> the whole child row against the
    /// space it has: every child is asked for its preferred width and the run of them is
    /// compared with the header's width. Every layoutable descendant is invalidated first,
    /// so the measurement is not answered from the desired-size cache.</para>
    /// </summary>
    private void FitGalleryHeader()
    {
        var folds = GalleryHeader.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.Classes.Any(c => c.StartsWith("galleryFold"))).ToList();
        // All fold texts are shown first so each pass starts from full width and texts come back
        // when room returns.
        folds.ForEach(t => t.IsVisible = true);            // the full strings, then assess
        string[] ranks = { "galleryFold1", "galleryFold2", "galleryFold3" };
        for (int rank = 0; rank < ranks.Length; rank++)
        {
            foreach (var layoutable in GalleryHeader.GetVisualDescendants().OfType<Layoutable>())
                layoutable.InvalidateMeasure();     // measure for real, not from the cache
            // Children are measured with unlimited space so the sum is their preferred width, not
            // the width the header currently gives them.
            double wanted = GalleryHeader.Children.Sum(child =>
            {
                child.Measure(Size.Infinity);       // own desired size, independent of ours
                return child.DesiredSize.Width;
            });
            // Ranks are hidden in order 1, 2, 3; the loop stops at the first rank whose removal is
            // not needed. If rank 3 is hidden and it still does not fit, nothing more is done.
            if (wanted <= GalleryHeader.Bounds.Width) return;
            folds.Where(t => t.Classes.Contains(ranks[rank])).ToList()
                 .ForEach(t => t.IsVisible = false);
        }
    }

    private void BuildFilterBar()
    {
        // The star filter: clicking the current minimum rating again clears it.
        for (int n = 1; n <= 5; n++)
        {
            // A per-iteration copy so each click handler captures its own star value rather than
            // the loop variable.
            int value = n;
            var star = new Button
            {
                Content = "★", FontSize = 16, Width = 24, Height = 28, Padding = new Thickness(0),
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                Tag = value
            };
            ToolTip.SetTip(star, string.Format(Strings.ShowThePhotosRatedStarsFromLightroomOrBridge, value));
            star.Click += (_, _) =>
            {
                // Picking 3 shows photos rated 3 and up; picking 3 again sets 0, which clears the
                // star filter.
                Gallery.MinRating = Gallery.MinRating == value ? 0 : value;
            };
            StarFilterPanel.Children.Add(star);
        }
        // The colour-label filter: one round swatch per label, clicking toggles it.
        foreach (var (name, color) in PhotoGallery.ColorLabels)
        {
            var dot = new Border
            {
                Width = 20, Height = 20, Margin = new Thickness(0, 0, 6, 0),
                CornerRadius = new CornerRadius(10),
                Background = new SolidColorBrush(color),
                BorderThickness = new Thickness(2),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                Tag = name
            };
            ToolTip.SetTip(dot, string.Format(Strings.ShowThePhotosWithTheLabel, name.ToLowerInvariant()));
            dot.PointerPressed += (_, _) => Gallery.ToggleColor(name);
            ColorFilterPanel.Children.Add(dot);
        }
        RefreshFilterBar();
    }

    private void RefreshFilterBar()
    {
        var accent = this.FindResource("AccentBrush") as IBrush;
        var muted  = this.FindResource("MutedTextBrush") as IBrush;
        foreach (var button in StarFilterPanel.Children.OfType<Button>())
            button.Foreground = button.Tag is int n && n <= Gallery.MinRating ? accent : muted;
        foreach (var dot in ColorFilterPanel.Children.OfType<Border>())
        {
            bool lit = dot.Tag is string name && Gallery.ColorFilter.Contains(name);
            dot.BorderBrush = lit ? Brushes.White : Brushes.Transparent;
            dot.Opacity = Gallery.ColorFilter.Count == 0 || lit ? 1 : 0.4;
        }
        int total = _session?.Project.Photos.Count ?? 0;
        // The shown/total count appears only while a filter is active; total is 0 without a
        // session.
        FilterCountText.Text = Gallery.FiltersActive ? string.Format(Strings.OfShown, Gallery.Visible.Count, total) : "";
        ClearFiltersButton.IsEnabled = Gallery.FiltersActive;
        int picked = _session?.Project.Photos.Count(p => p.Picked) ?? 0;
        CreateFromPicksText.Text = picked > 0
            ? string.Format(Strings.CreateAlbumFromSelection, picked) : Strings.CreateAlbumFromSelection2;
        CreateFromPicksButton.IsEnabled = _session != null;
        ClearPicksButton.IsEnabled = picked > 0;
    }

    private void ClearSearch()
    {
        GallerySearchBox.Text = "";
        // Set directly as well, so clearing takes effect now instead of after the search delay.
        Gallery.NameFilter = "";
    }

    private void ClearFilters_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        GallerySearchBox.Text = "";
        Gallery.ClearFilters();
    }

    private void ViewUniform_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetActualShape(false);
    private void ViewActual_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => SetActualShape(true);

    private void SetActualShape(bool actual)
    {
        // The mode is applied and persisted together so the next start opens in the same view.
        Gallery.ActualShape = SettingsStore.Current.GalleryActualShape = actual;
        SettingsStore.Save();
        PaintViewButtons();
    }

    /// <summary>Lights the button of the gallery's current view mode.</summary>
    private void PaintViewButtons()
    {
        ViewUniformButton.Classes.Set("on", !Gallery.ActualShape);
        ViewActualButton.Classes.Set("on", Gallery.ActualShape);
    }

    /// <summary>Toggles the pick on the gallery's selection and reports it in a toast;
    /// false when nothing was toggled.</summary>
    private bool TogglePicks()
    {
        var result = Gallery.TogglePickOnSelection();
        // A null result means nothing was selected, so no toast is shown.
        if (result is not var (count, picked)) return false;
        var photos = Language.Count(count, Strings.T1Photo, Strings.Photos);
        ShowToast(picked ? string.Format(Strings.Marked, photos) : string.Format(Strings.Unmarked, photos));
        return true;
    }

    private void CreateFromPicks_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var picked = _session?.Project.Photos.Where(p => p.Picked).Select(p => p.Id).ToList()
                     ?? new List<string>();
        // Fire-and-forget: the click handler cannot await, so the task is discarded.
        _ = AutoAlbumAsync(picked);
    }

    private void ShowPhotoPreview(string id)
    {
        if (_session == null) return;
        // The preview pages through the filtered photos when any are visible, else the whole
        // project.
        var photos = Gallery.Visible.Count > 0 ? Gallery.Visible : _session.Project.Photos;
        // An id not in the list gives -1 from FindIndex, which is raised to 0 so the preview
        // starts at the first photo.
        int start = Math.Max(0, photos.ToList().FindIndex(p => p.Id == id));
        var window = new PhotoPreviewWindow(photos, start, _thumbnails);
        window.Show(this);
    }

    private void SplitGallery_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The same button splits the gallery off or closes the separate gallery window again.
        if (_galleryWindow == null) SplitGalleryOff(); else _galleryWindow.Close();
    }

    /// <summary>
    /// Moves the gallery, header and all, into a window of its own for a second screen; its row in
    /// the editor folds away, and closing the window docks the gallery back.
    /// </summary>
    private void SplitGalleryOff()
    {
        if (GalleryHost.Content is not Control gallery) return;
        var row = EditorPanel.RowDefinitions[2];
        _galleryRowHeight = row.Height;
        GalleryHost.Content = null;
        row.Height = new GridLength(0);
        row.MinHeight = 0;
        ThumbnailSizeSlider.Maximum = SplitMaxThumbnail;
        _galleryWindow = new Window
        {
            Title = Strings.PhotoGallery, Width = 1100, Height = 760, Content = gallery,
            Background = Background,
        };
        _galleryWindow.Closed += (_, _) =>
        {
            _galleryWindow.Content = null;
            _galleryWindow = null;
            GalleryHost.Content = gallery;
            row.MinHeight = 110;
            row.Height = _galleryRowHeight;
            ThumbnailSizeSlider.Maximum = DockedMaxThumbnail;
        };
        _galleryWindow.Show(this);
    }

    /// <summary>
    /// Reads the album's photo files again — every one, or with <paramref name="onlyIfStale"/> only
    /// those changed on disk since — and shows the photos whose files changed anew. One reload runs
    /// at a time.
    /// </summary>
    private async Task ReloadPhotosAsync(bool onlyIfStale)
    {
        if (_reloading || _session is not { } session || _thumbnails is not { } thumbnails) return;
        _reloading = true;
        try
        {
            var stamps = session.Project.Photos.ToDictionary(p => p.Id, p => (p.FileSizeBytes, p.FileModifiedUtc));
            var (reread, _) = await PhotoImporter.ReloadAsync(session, everyPhoto: !onlyIfStale);
            var changed = reread.Where(p => stamps.GetValueOrDefault(p.Id) != (p.FileSizeBytes, p.FileModifiedUtc))
                .Select(p => p.Id).ToList();
            if (changed.Count == 0 || session != _session) return;
            thumbnails.Forget(changed);
            foreach (var id in changed) _thumbnailCache.Remove(id);
            _previews.Forget();
            session.MarkDirty();
            Gallery.Show(session, thumbnails);
            Strip.Show(session, thumbnails, _index);
            ShowCurrent();
        }
        finally
        {
            _reloading = false;
        }
    }
}
