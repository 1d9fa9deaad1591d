using System;
using System.Collections.Generic;
using Avalonia.Input;

namespace TalbeLor.Desktop.Views;

public partial class MainWindow
{
    /// One row of a menu: what it shows, what it runs, and an optional submenu built on demand.
    /// A header of "-" marks a separator.
    private sealed record MenuEntry(
        string Header,
        Action? Run = null,
        KeyGesture? Gesture = null,
        bool Enabled = true,
        bool? Checked = null,
        string? Tip = null,
        Func<IEnumerable<MenuEntry>>? Items = null)
    {
        /// <summary>
        /// Only the exact header "-" counts; the comparison is ordinal and case-sensitive, so " -"
        /// or "--" render as ordinary rows.
        /// </summary>
        public bool IsSeparator => Header == "-";

        /// <summary>
        /// Shared instance; records compare by value, so any new("-") equals it.
        /// </summary>
        public static readonly MenuEntry Separator = new("-");
    }
}
