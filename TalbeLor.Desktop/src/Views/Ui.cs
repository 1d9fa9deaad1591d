using System;
using System.Threading.Tasks;
using TalbeLor.Desktop.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// Every window dresses itself the same way. Nothing in here holds any
/// state; it is the plumbing that keeps the dialogs looking alike.
/// </summary>
internal static class Ui
{
    /// <summary>Sets a window's title, size, placement, themed background and icon.</summary>
    public static void Dress(Window window, string title, double width, double? height = null)
    {
        window.Title = title;
        window.Width = width;
        // Without a height, the window grows to fit its content vertically.
        if (height is double fixedHeight) window.Height = fixedHeight;
        else window.SizeToContent = SizeToContent.Height;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The background is bound, not copied, so a palette change reaches windows that are
        // already open.
        window.Bind(TemplatedControl.BackgroundProperty, window.GetResourceObservable("WorkspaceBrush"));
        // A missing or unreadable icon is logged and the window opens without it.
        try { window.Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://GALREVIK/Assets/icon.ico"))); }
        catch (Exception ex) { Log.Error("window icon", ex); }
    }

    /// <summary>
    /// Tracks the application palette. Window colours are bound rather than
    /// copied: a copied value keeps the day it was made.
    /// </summary>
    public static T Themed<T>(this T control, AvaloniaProperty property, string key) where T : Control
    {
        // The binding follows the resource key, so the value changes with the palette.
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }

    public static TextBlock Heading(string text) => new() { Text = text, FontSize = 18, FontWeight = FontWeight.SemiBold };

    public static TextBlock Muted(string text, double size = 12.5) => new()
    {
        Text = text, FontSize = size, Classes = { "muted" }, TextWrapping = TextWrapping.Wrap,
    };

    public static TextBlock Caption(string text) => new()
    {
        Text = text, FontSize = 11, FontWeight = FontWeight.SemiBold, Classes = { "muted" }, Margin = new Thickness(0, 12, 0, 4),
    };

    public static TextBox Box(string? text = null, string? placeholder = null) => new()
    {
        Text = text ?? "", PlaceholderText = placeholder,
        Height = 32, MinHeight = 32, Padding = new Thickness(8, 5), VerticalContentAlignment = VerticalAlignment.Center,
    };

    public static Control Field(string label, Control input) => new StackPanel
    {
        Spacing = 4, Margin = new Thickness(0, 6, 0, 0),
        Children = { new TextBlock { Text = label, FontSize = 12, Classes = { "muted" }, TextWrapping = TextWrapping.Wrap }, input },
    };

    /// <summary>
    /// Buttons default to the application's small control height.
    /// </summary>
    public static Button Button(string text, bool accent = false, double height = 32)
    {
        // Every button gets the "bar" class. Accent buttons add "accent" on top of it.
        var button = new Button { Content = text, Height = height, Classes = { "bar" } };
        if (accent) button.Classes.Add("accent");
        return button;
    }

    public static TextBlock Error() => new()
    {
        Foreground = new SolidColorBrush(Avalonia.Media.Color.FromRgb(229, 140, 120)), FontSize = 12.5,
        TextWrapping = TextWrapping.Wrap, IsVisible = false,
    };

    /// <summary>
    /// A small coloured label, meant to read by colour at a glance.
    /// </summary>
    public static Border Chip(string text, string background, string foreground) => new()
    {
        Background = new SolidColorBrush(Avalonia.Media.Color.Parse(background)), CornerRadius = new CornerRadius(4),
        Padding = new Thickness(7, 2), VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse(foreground)), FontSize = 11, FontWeight = FontWeight.SemiBold },
    };

    /// <summary>Hands a web address to the system browser. Never raises: a dead link is not worth a crash.</summary>
    public static void OpenUrl(string url)
    {
        // Only absolute http and https addresses go to the shell. Relative strings, file paths and
        // any other scheme are logged and dropped.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            Log.Error("not a web link, not opened: " + url);
            return;
        }
        // UseShellExecute is needed for a URL to open in the default browser on .NET. The
        // normalised AbsoluteUri is passed, not the raw input.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("could not open " + url, ex); }
    }

    public static async Task CopyAsync(Visual from, string text)
    {
        // With no top level or no clipboard, the copy silently does nothing.
        IClipboard? clipboard = TopLevel.GetTopLevel(from)?.Clipboard;
        if (clipboard is not null) await clipboard.SetTextAsync(text);
    }
}
