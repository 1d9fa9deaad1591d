/*
 * A modal-style window that asks for one line of text. It closes with the typed text when
 * confirmed, or with null when cancelled, so the caller can tell cancellation apart from an empty
 * answer.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using TalbeLor.Desktop.Texts;

namespace TalbeLor.Desktop.Views;

/// <summary>Asks for a line of text.</summary>
public sealed class TextPromptWindow : Window
{
    public TextPromptWindow()
    {
        Ui.Dress(this, "GALREVIK", width: 440);
    }

    public TextPromptWindow(string heading, string message, string initial, string confirm) : this()
    {
        Title = heading;
        var box = Ui.Box(initial);
        var ok = Ui.Button(confirm, accent: true, height: 34);
        // IsDefault lets Enter trigger OK, and IsCancel lets Escape trigger Cancel.
        ok.IsDefault = true;
        // A null box text is returned as an empty string, so only the cancel button ever returns
        // null.
        ok.Click += (_, _) => Close(box.Text ?? "");
        var cancel = Ui.Button(Strings.Cancel, height: 34);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close(null);

        Content = new StackPanel
        {
            Margin = new(22, 18), Spacing = 8,
            Children =
            {
                Ui.Heading(heading),
                Ui.Muted(message, 12.5),
                box,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new(0, 8, 0, 0),
                    Children = { cancel, ok }
                }
            }
        };
        // When the window opens, the box gets focus and its initial text is selected, so typing
        // replaces it.
        Opened += (_, _) => { box.Focus(); box.SelectAll(); };
    }
}
