using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using TalbeLor.Desktop.Texts;
using TalbeLor.Services.Art;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Tells that ART has something new since the last look: the newest design and how many came
/// out. The answer is an <see cref="ArtNewsChoice"/> — open ART, stop telling, or (closing the
/// window) neither.
/// </summary>
public sealed class ArtNewsWindow : Window
{
    public ArtNewsWindow()
    {
        Ui.Dress(this, Strings.NewInART, width: 460);
    }

    public ArtNewsWindow(ArtDesignInfo? newest, int count) : this()
    {
        var open = Ui.Button(Strings.OpenART, accent: true, height: 34);
        open.IsDefault = true;
        open.Click += (_, _) => Close(ArtNewsChoice.Open);
        var later = Ui.Button(Strings.Later, height: 34);
        // Escape and Later close without a choice, so the notice comes again with the next design.
        later.IsCancel = true;
        later.Click += (_, _) => Close(ArtNewsChoice.None);
        var mute = Ui.Button(Strings.DonTTellMeAboutNewDesigns, height: 34);
        mute.Click += (_, _) => Close(ArtNewsChoice.Mute);

        var panel = new StackPanel { Margin = new Thickness(22, 18), Spacing = 8 };
        panel.Children.Add(Ui.Heading(count > 1 ? Strings.NewDesignsAreInART : Strings.ANewDesignIsInART));
        // Several new ones are counted as album mock-ups or designs after the newest one's kind.
        if (count > 1)
            panel.Children.Add(Ui.Muted(newest?.IsAlbum == true
                ? Language.Count(count, Strings.AlbumMockUpCountOne, Strings.AlbumMockUpCountOther)
                : Language.Count(count, Strings.DesignCountOne, Strings.DesignCountOther)));
        if (newest is not null)
        {
            panel.Children.Add(new TextBlock { Text = newest.Name, FontSize = 14, FontWeight = Avalonia.Media.FontWeight.SemiBold, Margin = new Thickness(0, 6, 0, 0) });
            if (!string.IsNullOrWhiteSpace(newest.Description))
                panel.Children.Add(Ui.Muted(newest.Description));
        }
        panel.Children.Add(new DockPanel
        {
            Margin = new Thickness(0, 12, 0, 0),
            Children =
            {
                mute,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { later, open },
                },
            },
        });
        Content = panel;
    }
}
