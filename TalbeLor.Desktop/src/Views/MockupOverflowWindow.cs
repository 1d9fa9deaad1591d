/*
 * Builds a dialog from a MockupOverflowPlan and an outside name lookup, offering to keep the first
 * photos or to let the rest flow into later collages. The plan constructor turns the kept names,
 * the onward destinations and the counts into texts, then stacks a heading, a note, two option
 * buttons and a cancel button. Each option closes the window with "keep" or "flow", and cancel
 * closes it with null, so the caller reads the answer from the close result.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TalbeLor.Desktop;
using TalbeLor.Desktop.Texts;
using TalbeLor.Editor;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Asks what to do when a mockup collage is given more photos than the design has frames:
/// keep only the first ones, fill the collage and let the rest go on, or add nothing.
/// </summary>
public sealed class MockupOverflowWindow : Window
{
    /// <summary>
    /// The plan constructor chains here first, so the window is dressed before its content is
    /// built.
    /// </summary>
    public MockupOverflowWindow() { Ui.Dress(this, Strings.TooManyPhotosForThisCollage, width: 520); }

    public MockupOverflowWindow(MockupOverflowPlan plan, int collageNumber,
        Func<string, string> nameOf) : this()
    {
        var kept = plan.Kept.Count;

        // More than three kept photos are shortened to the first two, an ellipsis and the last, so
        // with five kept it reads "a, b … e". Three or fewer are all joined with commas, and none
        // gives an empty string.
        var names = kept > 3
            ? $"{nameOf(plan.Kept[0])}, {nameOf(plan.Kept[1])} … {nameOf(plan.Kept[^1])}"
            : string.Join(", ", plan.Kept.Select(nameOf));

        // Each onward entry pairs a collage number (Item1) with how many photos go there (Item2).
        var onward = plan.Onward
            .Select(o => (Count: o.Item2, Name: string.Format(Strings.Collage, o.Item1)))
            .ToList();
        // New collages are appended after the existing ones, so the text lists them last.
        if (plan.IntoNewCollages > 0)
            onward.Add((plan.IntoNewCollages, string.Format(Strings.ANewCollageAfterCollage, plan.AfterCollage)));

        // A single destination reads as one sentence, while several are each formatted with their
        // count and joined with Strings.Then.
        var detail = onward.Count == 1
            ? string.Format(Strings.TheOtherGoInto, plan.Extra, onward[0].Name)
            : string.Format(Strings.TheOtherGoOn, plan.Extra)
              + string.Join(Strings.Then, onward.Select(p => string.Format(Strings.Into, p.Count, p.Name)));

        var panel = new StackPanel { Margin = new Thickness(22, 20, 22, 18), Spacing = 12 };
        panel.Children.Add(Ui.Heading(string.Format(
            Strings.PhotosFreeFrames,
            plan.Dropped, Language.Count(kept, Strings.FreeFrameCountOne, Strings.FreeFrameCountOther))));
        panel.Children.Add(Ui.Muted(string.Format(
            Strings.MockupCollageTakesMorePhotos, collageNumber,
            Language.Count(kept, Strings.MorePhotoCountOne, Strings.MorePhotoCountOther), plan.Dropped), 13));

        panel.Children.Add(Option(
            string.Format(Strings.KeepOnlyTheFirstN, kept),
            string.Format(Strings.FillTheFreeFramesTheOtherStayInTheGallery, kept, names, plan.Extra),
            "keep", false));

        panel.Children.Add(Option(
            Strings.FillThisCollageTheRestGoOn,
            string.Format(Strings.FillThisCollage, kept, detail),
            "flow", true));

        var cancel = Ui.Button(Strings.CancelAddNothing, false, 34); cancel.HorizontalAlignment = HorizontalAlignment.Right;
        // Closing with null separates "add nothing" from the two string answers.
        cancel.Click += (_, _) => Close(null);
        panel.Children.Add(cancel);

        Content = panel;
    }

    /// <summary>
    /// A button with the explanation under it — the window's two answers,
    /// stacked so each one says what it costs.
    /// </summary>
    private Button Option(string title, string detail, string result, bool accent)
    {
        // A NaN height with a zero minimum lets the button grow to fit both wrapped lines.
        var button = new Button { Classes = { "bar" }, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Height = double.NaN, MinHeight = 0, Padding = new Thickness(14, 10) };
        button.Content = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = detail, FontSize = 12, FontWeight = FontWeight.Normal, Opacity = 0.85,
                    TextWrapping = TextWrapping.Wrap },
            },
        };
        // Only the "flow" option is passed true, so it is the one shown as accented.
        if (accent) button.Classes.Add("accent");
        button.Click += (_, _) => Close(result);
        return button;
    }
}
