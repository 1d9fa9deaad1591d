/*
 * Collects a photo folder and a pasted list of the client's picks, then matches image files in
 * that folder against the list. The constructor builds the form and wires the browse, next and
 * cancel buttons. Next checks the folder, parses the list into tokens with SelectionMatcher, lists
 * .jpg, .jpeg and .png files (recursively if subfolders is ticked) and resolves tokens to files. A
 * failed step puts a message in the error block and leaves the window open. Success closes it with
 * a SelectionImport, and cancel closes it with null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using TalbeLor.Core.Services;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia;
using TalbeLor.Desktop.Texts;
    namespace TalbeLor.Desktop.Views;

/// <summary>
/// The first half of the client-selection handoff: point at the folder the
/// client's photoshoot lives in, and say which ones she chose. Everything
/// else happens on the canvas afterwards, so the album opens straight onto
/// its pages rather than behind another dialog.
/// </summary>
public sealed partial class SelectionImportWindow : Window
{
    /// <summary>
    /// Matched case-insensitively against Path.GetExtension, which keeps the leading dot, so
    /// "IMG_1.JPG" passes while a file with no extension or any other type is skipped.
    /// </summary>
    private static readonly string[] ImageExtensions = {".jpg", ".jpeg", ".png"};

    private readonly TextBox _folder;
    private readonly TextBox _list;
    private readonly TextBlock _error;
    private readonly CheckBox _subfolders;
    private readonly RadioButton _manual;
    private readonly RadioButton _automatic;

    public SelectionImportWindow()
    {
        _folder = Ui.Box(null, Strings.TheFolderWithThePhotosYouShowedTheClient);
        _subfolders = new CheckBox {Content = Strings.IncludeSubfolders};
        _list = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 110,
            PlaceholderText = Strings.EG1715212OrNunta15JpgDSC0042,
        };
        // The shared GroupName "build" makes the two radios exclusive, and since this one starts
        // checked, Automatic in the result is false unless the user picks the other option.
        _manual = new RadioButton
        {
            Content = Strings.ManualJustImportThePhotosILlPlaceThemMyself,
            IsChecked = true,
            GroupName = "build",
        };
        _automatic = new RadioButton
        {
            Content = Strings.AUTOAIBuildTheCollagesFromThesePhotos,
            GroupName = "build",
        };
        _error = Ui.Error();

        Ui.Dress(this, Strings.NewAlbumFromTheClientSSelection, width: 540);

        var browse = Ui.Button(Strings.Browse, accent: false, height: 32);
        browse.Click += async (_, _) =>
        {
            var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = Strings.ChooseTheFolderWithTheSourcePhotos,
            });
            // The picker can be dismissed (empty list) or return a folder with no local
            // file-system path (null), and in both cases the box keeps whatever text it already
            // had.
            if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
                _folder.Text = path;
        };

        var next = Ui.Button(Strings.Next, accent: true, height: 34);
        next.Click += (_, _) => Next();

        var cancel = Ui.Button(Strings.Cancel, accent: false, height: 34);
        cancel.Click += (_, _) => Close(null);

        // The browse button pins itself to the right of the folder box and
        // the box fills the rest of the row.
        var folderRow = new DockPanel();
        // Browse is docked and added before the folder box because a DockPanel's last child fills
        // the remaining space by default, which is what stretches the box.
        DockPanel.SetDock(browse, Dock.Right);
        browse.Margin = new Thickness(8, 0, 0, 0);
        folderRow.Children.Add(browse);
        folderRow.Children.Add(_folder);

        Content = new StackPanel
        {
            Margin = new Thickness(22, 16, 22, 18),
            Spacing = 4,
            Children =
            {
                Ui.Heading(Strings.FromTheClientSSelection),
                Ui.Muted(Strings.PasteTheListYourClientSentTheNumbersOrThe, 12.5),
                Ui.Field(Strings.PhotoSourceFolder, folderRow),
                _subfolders,
                Ui.Field(Strings.TheClientSSelection, _list),
                Ui.Caption(Strings.HOWTOBUILDTHEALBUM),
                _manual,
                _automatic,
                _error,
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Thickness(0, 14, 0, 0),
                    Children = {cancel, next},
                },
            },
        };
    }

    private void Next()
    {
        // Whitespace is trimmed before quotes, so a padded, quoted paste such as ' "D:\Shoot" '
        // reduces to D:\Shoot before the existence check.
        var folder = (_folder.Text ?? "").Trim().Trim('"');
        if (folder.Length == 0 || !Directory.Exists(folder))
        {
            ShowError(Strings.ChooseAValidPhotoSourceFolderPasteThePathOr);
            return;
        }

        var tokens = SelectionMatcher.ParseTokens(_list.Text);
        if (tokens.Count == 0)
        {
            ShowError(Strings.PasteTheSelectionListNumbersOrFileNamesEG17);
            return;
        }

        List<string> matched, missing;
        // Directory.EnumerateFiles defers much of its I/O until the sequence is iterated, so the
        // try wraps Resolve as well; a folder that vanished after the check or can't be read ends
        // up here.
        try
        {
            var files = Directory
                .EnumerateFiles(folder, "*",
                    _subfolders.IsChecked == true ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(f => ImageExtensions.Contains(System.IO.Path.GetExtension(f),
                    StringComparer.OrdinalIgnoreCase));
            var resolved = SelectionMatcher.Resolve(files, tokens);
            matched = resolved.Matched;
            missing = resolved.Unmatched;
        }
        catch (Exception ex)
        {
            ShowError(string.Format(Strings.CouldNotReadTheFolder, ex.Message));
            return;
        }

        // Unmatched entries alone don't stop the import; they travel on as Missing, and only a
        // list where nothing matched is refused.
        if (matched.Count == 0)
        {
            ShowError(Strings.NoPhotosInThatFolderMatchTheSelection);
            return;
        }

        // The record becomes the dialog's result for whoever awaited it, while the cancel button
        // closes with null instead.
        Close(new SelectionImport(folder, matched, missing, _automatic.IsChecked == true));
    }

    private void ShowError(string message)
    {
        // Nothing here hides the block again, so a later failed attempt just replaces the text and
        // a successful one closes the window.
        _error.Text = message;
        _error.IsVisible = true;
    }

    private async void _browse_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
        Title = Strings.ChooseTheFolderWithTheSourcePhotos,
        });
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
        _folder.Text = path;
    }

    private void _next_Click(object? sender, RoutedEventArgs e)
    {
        Next();
    }

    private void _cancel_Click(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }
}

/// <summary>
/// The answers to <see cref="SelectionImportWindow"/>: the folder the photos
/// come from, the photos that matched, whatever from the list had no
/// matching photo, and whether to then build the album automatically.
/// </summary>
public sealed record SelectionImport(
    string Folder, List<string> Matched, List<string> Missing, bool Automatic);
