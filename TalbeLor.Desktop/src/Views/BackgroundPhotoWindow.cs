using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using TalbeLor.Core.Models;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Chooses the photo a background (or the cover) is made of: a click on one of the album's photos
/// takes it, or a picture is imported from disk. ShowDialog answers the
/// <see cref="BackgroundPhoto"/>, or null when cancelled.
/// </summary>
public sealed class BackgroundPhotoWindow : Window
{
    private const double TileWidth = 132, TileHeight = 96;

    public BackgroundPhotoWindow(IReadOnlyList<PhotoAsset> photos, Func<PhotoAsset, Task<Bitmap?>> loadThumbnail)
    {
        Ui.Dress(this, Strings.ChooseABackgroundPhoto, 640, 560);

        var tiles = new WrapPanel();
        foreach (var photo in photos) tiles.Children.Add(Tile(photo, loadThumbnail));
        // Horizontal scrolling is off so the WrapPanel gets the window's width and wraps tiles
        // into rows. With no photos, a note stands in.
        Control gallery = photos.Count > 0
            ? new ScrollViewer { Content = tiles, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
            : Ui.Muted(Strings.NoPhotosYet);

        var import = Ui.Button(Strings.ImportABackgroundImage, false, 34);
        import.Click += async (_, _) => await ImportAsync();
        var cancel = Ui.Button(Strings.Cancel, false, 34);
        // IsCancel also lets Escape close the window, answering null.
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close(null);

        var buttons = new DockPanel { Margin = new Thickness(0, 12, 0, 0), Children = { import } };
        cancel.HorizontalAlignment = HorizontalAlignment.Right;
        buttons.Children.Add(cancel);
        DockPanel.SetDock(import, Dock.Left);
        var heading = Ui.Heading(Strings.ChooseABackgroundPhoto);
        heading.Margin = new Thickness(0, 0, 0, 10);
        DockPanel.SetDock(heading, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        // Gallery goes last because a DockPanel's last child fills the space left between heading
        // and buttons.
        Content = new DockPanel { Margin = new Thickness(20, 16), Children = { heading, buttons, gallery } };
    }

    /// <summary>One album photo; its thumbnail arrives when it is loaded.</summary>
    private Button Tile(PhotoAsset photo, Func<PhotoAsset, Task<Bitmap?>> loadThumbnail)
    {
        // UniformToFill overflows the tile, and the button's ClipToBounds crops that overflow.
        var picture = new Image { Stretch = Stretch.UniformToFill };
        var tile = new Button
        {
            Width = TileWidth, Height = TileHeight, Padding = new Thickness(0), Margin = new Thickness(0, 0, 6, 6),
            Cursor = new Cursor(StandardCursorType.Hand), Tag = photo.Id, ClipToBounds = true,
            Content = new Panel
            {
                Children =
                {
                    picture,
                    new Border
                    {
                        VerticalAlignment = VerticalAlignment.Bottom, Background = new SolidColorBrush(Color.FromArgb(0xA6, 0, 0, 0)),
                        Padding = new Thickness(5, 2),
                        Child = new TextBlock { Text = photo.FileName, FontSize = 10.5, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis },
                    },
                },
            },
        };
        ToolTip.SetTip(tile, photo.FileName);
        // Album picks carry both PhotoId and PhotoPath, while imports carry only a path.
        tile.Click += (_, _) => Close(new BackgroundPhoto { PhotoId = photo.Id, PhotoPath = photo.Path });
        // Loading runs without being awaited, so the tile shows at once with an empty picture that
        // fills in later; LoadAsync logs its own failures, so none go unobserved.
        _ = LoadAsync();
        return tile;

        async Task LoadAsync()
        {
            try { picture.Source = await loadThumbnail(photo); }
            catch (Exception ex) { Log.Error("background photo thumbnail", ex); }
        }
    }

    /// <summary>
    /// A cancelled picker, or a file with no local path, leaves the window open with nothing
    /// chosen.
    /// </summary>
    private async Task ImportAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Strings.ImportABackgroundImage,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(Strings.Images) { Patterns = ["*.jpg", "*.jpeg", "*.png"] }],
        });
        // The caller imports the file into the album; the window only names it.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path) Close(new BackgroundPhoto { PhotoPath = path });
    }
}
