using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using TalbeLor.Desktop.Texts;

namespace TalbeLor.Desktop.Services;

/// <summary>
/// The four chromes the gear flyout accepts. Each is one palette of resource-dictionary entries,
/// so a control never names a theme: it only ever reads what the application resources hold.
/// Applying one replaces those entries and carries the OS look-variant to match its brightness.
/// </summary>
public static class Themes
{
    /// <summary>Raised after a palette has been applied to the application resources.</summary>
    public static event Action? Changed;

    /// <summary>
    /// One chrome's colours. The title is a display string taken from Strings.
    /// </summary>
    public sealed record Palette(
        string Name,
        string Title,
        Color WindowBackground,
        Color Workspace,
        Color Panel,
        Color PanelBorder,
        Color PrimaryText,
        Color MutedText,
        Color Button,
        Color ButtonHover,
        Color ButtonPressed,
        Color ButtonBorder,
        Color Accent,
        Color AccentHover,
        Color AccentText)
    {
        /// <summary>True when the window background is bright enough to paint dark text on it.</summary>
        public bool IsLight =>
            0.299 * WindowBackground.R + 0.587 * WindowBackground.G + 0.114 * WindowBackground.B > 128;
    }

    /// <summary>
    /// The four chromes in the order the gear flyout lists them: dark grey (the default), black,
    /// graphite, and light cream.
    /// </summary>
    public static readonly IReadOnlyList<Palette> All =
    [
        // DarkGray: page #101216, surface #1D2129, button #242A34, accent #8EE6D2.
        new Palette("DarkGray", Strings.DarkGrayPremium,
            Hex(0x101216), Hex(0x15181E), Hex(0x1D2129), Hex(0x303744),
            Hex(0xF3F7FA), Hex(0x9CA8B6),
            Hex(0x242A34), Hex(0x2D3542), Hex(0x171B22),
            Hex(0x3A4352), Hex(0x8EE6D2), Hex(0xA6F3E4), Hex(0x071413)),
        // Black: page #000000, surface #0C0C0E, button #18181B, accent #D9B86C.
        new Palette("Black", Strings.Black,
            Hex(0x000000), Hex(0x050506), Hex(0x0C0C0E), Hex(0x222226),
            Hex(0xF4F1EA), Hex(0xA9ACB3),
            Hex(0x18181B), Hex(0x242429), Hex(0x101013),
            Hex(0x323238), Hex(0xD9B86C), Hex(0xE8C77A), Hex(0x171717)),
        // Graphite: page #232323, surface #323232, button #3D3D3D, accent #4DA3FF.
        new Palette("Graphite", Strings.Graphite,
            Hex(0x232323), Hex(0x2B2B2B), Hex(0x323232), Hex(0x4A4A4A),
            Hex(0xEFEFEF), Hex(0xC1C1C1),
            Hex(0x3D3D3D), Hex(0x4B4B4B), Hex(0x2D2D2D),
            Hex(0x5A5A5A), Hex(0x4DA3FF), Hex(0x7BBDFF), Hex(0x08121F)),
        // LightCream: page #F2EDE3, surface #FFFBF2, button #F4ECDF, accent #9E6F2E; strong ink.
        new Palette("LightCream", Strings.LightCream,
            Hex(0xF2EDE3), Hex(0xE9E1D3), Hex(0xFFFBF2), Hex(0xD9CEBC),
            Hex(0x2A2722), Hex(0x686156),
            Hex(0xF4ECDF), Hex(0xEADDC9), Hex(0xDCCEB9),
            Hex(0xC8B9A4), Hex(0x9E6F2E), Hex(0xB88339), Hex(0xFFFBF2)),
    ];

    /// <summary>The palette in force; the first one until another is applied.</summary>
    public static Palette Current { get; private set; } = All[0];

    /// <summary>
    /// An unknown or stale stored name falls back to the first palette, so startup never fails on
    /// it.
    /// </summary>
    public static Palette Named(string name) => All.FirstOrDefault(p => p.Name == name) ?? All[0];

    /// <summary>
    /// Paints every chrome entry from the chosen palette and the logo that matches its brightness.
    /// The whole resource pass, so a flyout opened afterwards and the window behind it agree.
    /// </summary>
    public static void Apply(string name)
    {
        var palette = Named(name);
        // Current changes even without an application, so a palette chosen before startup is
        // remembered.
        Current = palette;

        var app = Application.Current;
        if (app is null) return;
        var resources = app.Resources;

        // A fresh brush per key replaces the entry, so dynamic resource bindings pick up the
        // change.
        void Set(string key, Color color) => resources[key] = new SolidColorBrush(color);
        Set("WindowBackgroundBrush", palette.WindowBackground);
        Set("WorkspaceBrush", palette.Workspace);
        Set("PanelBrush", palette.Panel);
        Set("PanelBorderBrush", palette.PanelBorder);
        Set("PrimaryTextBrush", palette.PrimaryText);
        Set("MutedTextBrush", palette.MutedText);
        // The faded body text every flyout and muted label repeats, fixed here rather than per use.
        Set("DimTextBrush", Lerp(palette.MutedText, palette.Workspace, 0.3));
        Set("ButtonBrush", palette.Button);
        Set("ButtonHoverBrush", palette.ButtonHover);
        Set("ButtonPressedBrush", palette.ButtonPressed);
        Set("ButtonBorderBrush", palette.ButtonBorder);
        Set("AccentBrush", palette.Accent);
        Set("AccentHoverBrush", palette.AccentHover);
        Set("AccentTextBrush", palette.AccentText);

        // Field, inset and card surfaces derive from the palette, differently for light and dark
        // chromes.
        var light = palette.IsLight;
        Set("FieldBrush", light ? palette.Panel : palette.ButtonPressed);
        Set("FieldHoverBrush", light ? Colors.White : palette.Panel);
        Set("InsetBrush", light
            ? Lerp(palette.Workspace, Colors.White, 0.35)
            : Lerp(palette.WindowBackground, palette.Workspace, 0.4));
        Set("CardBrush", light ? palette.Panel : Lerp(palette.Workspace, palette.Panel, 0.7));
        Set("CardHoverBrush", palette.Button);
        Set("CardBorderBrush", palette.PanelBorder);
        Set("HubIconBrush", light ? palette.Button : Lerp(palette.Panel, palette.ButtonHover, 0.6));
        // Alpha 230 of 255 leaves the toast about ten percent see-through over whatever it covers.
        Set("ToastBrush", Color.FromArgb(230, palette.Panel.R, palette.Panel.G, palette.Panel.B));
        // The version text: a deeper violet on light, a pale lavender on dark.
        Set("VersionTextBrush", light ? Color.FromRgb(109, 40, 217) : Color.FromRgb(201, 167, 255));

        // The blueprint backdrop and its translucent grid lines.
        Set("BlueprintBrush", light ? Lerp(palette.Workspace, Hex(0xC9DCEE), 0.75) : Lerp(palette.Workspace, Hex(0x1E4468), 0.5));
        Set("BlueprintLineBrush", light ? Color.FromArgb(28, 30, 68, 104) : Color.FromArgb(20, 255, 255, 255));
        Set("BlueprintMajorLineBrush", light ? Color.FromArgb(58, 30, 68, 104) : Color.FromArgb(44, 255, 255, 255));

        // The logo follows brightness, not the palette name, so any light palette gets the
        // dark-ink logo.
        resources["LogoImage"] = new Bitmap(AssetLoader.Open(new Uri(light
            ? "avares://GALREVIK/Assets/logoprogram-light.png"
            : "avares://GALREVIK/Assets/logoprogram.png")));
        // The theme variant is set after every brush so built-in controls and chrome brushes
        // switch together.
        app.RequestedThemeVariant = light ? ThemeVariant.Light : ThemeVariant.Dark;
        // Raised last, so listeners read resources that are already complete.
        Changed?.Invoke();
    }

    /// <summary>
    /// Only the low 24 bits count; the byte casts drop higher bits, and alpha is always opaque.
    /// </summary>
    private static Color Hex(uint rgb) =>
        Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>A colour t of the way from a to b.</summary>
    private static Color Lerp(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));
}
