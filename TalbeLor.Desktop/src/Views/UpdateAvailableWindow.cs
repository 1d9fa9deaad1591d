using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TalbeLor.Desktop.Texts;
using TalbeLor.Services.Updates;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Offers a newer version: what it is, what it brings, and the three answers as an
/// <see cref="UpdateChoice"/> — download it, skip this version, or later. A required update has
/// no skip; closing the window answers Later.
/// </summary>
public sealed class UpdateAvailableWindow : Window
{
    public UpdateAvailableWindow()
    {
        Ui.Dress(this, Strings.UpdateAvailable, width: 480);
    }

    public UpdateAvailableWindow(UpdateInfo update, string currentVersion) : this()
    {
        var download = Ui.Button(update.Forced ? Strings.DownloadQuit : Strings.Download, accent: true, height: 34);
        download.IsDefault = true;
        download.Click += (_, _) => Close(UpdateChoice.Download);
        var later = Ui.Button(Strings.RemindMeLater, height: 34);
        later.IsCancel = true;
        later.Click += (_, _) => Close(UpdateChoice.Later);
        var skip = Ui.Button(Strings.SkipThisVersion, height: 34);
        // A required version can't be skipped: it ends the session whichever way it is answered.
        skip.IsVisible = !update.Forced;
        skip.Click += (_, _) => Close(UpdateChoice.Skip);

        var notes = string.IsNullOrWhiteSpace(update.ReleaseNotes) ? Strings.NoNotesForThisVersion : update.ReleaseNotes.Trim();
        Content = new StackPanel
        {
            Margin = new Thickness(22, 18), Spacing = 8,
            Children =
            {
                Ui.Heading(update.Forced ? Strings.ARequiredUpdateIsAvailable : Strings.ANewVersionIsAvailable),
                Ui.Muted(string.Format(Strings.LAYONYouHave, update.Version, currentVersion)),
                new Border
                {
                    CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8), Margin = new Thickness(0, 4, 0, 0),
                    MaxHeight = 260,
                    Child = new ScrollViewer { Content = new TextBlock { Text = notes, FontSize = 12.5, TextWrapping = TextWrapping.Wrap } },
                }.Themed(Border.BackgroundProperty, "InsetBrush"),
                new DockPanel
                {
                    Margin = new Thickness(0, 10, 0, 0),
                    Children =
                    {
                        skip,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal, Spacing = 8,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Children = { later, download },
                        },
                    },
                },
            },
        };
    }
}
