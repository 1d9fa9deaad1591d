using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalbeLor.Desktop.Texts;

namespace TalbeLor.Desktop.Views;

/// <summary>Name (and optionally a group) for a new custom template. Pick-or-type group field:
/// it suggests the groups you already use, but you can also type a new one.</summary>
public partial class TemplateNameDialog : Window
{
    public TemplateNameDialog() { InitializeComponent(); }

    public TemplateNameDialog(string suggested, IReadOnlyList<string> knownGroups) : this()
    {
        NameBox.Text = suggested;
        // Known groups are only suggestions; any typed text is accepted as the group.
        CategoryBox.ItemsSource = knownGroups;
        Opened += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    void Save_Click(object? sender, RoutedEventArgs e)
    {
        var name = NameBox.Text?.Trim() ?? "";
        // An empty name leaves the dialog open, so Save only closes with a usable name.
        if (name.Length == 0) return;
        // The result is a (name, group) tuple with the group trimmed, or an empty string when none
        // is given. Cancel returns null instead.
        Close((name, (CategoryBox.Text ?? "").Trim()));
    }

    void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);
}
