using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;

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

    /// <summary>The menus after File: each is built again as it opens, so what it offers follows the album.</summary>
    private void WireMenus()
    {
        foreach (var (header, entries) in new (string, Func<IEnumerable<MenuEntry>>)[]
                 {
                     (Strings.Edit, () => EditMenu().Append(MenuEntry.Separator).Concat(EditMenuEntries())),
                     (Strings.View, ViewMenu), (Strings.Template, TemplateMenu),
                     (Strings.Proofing, ProofingMenu), (Strings.Help, HelpMenu),
                 })
            MainMenu.Items.Add(Submenu(header, entries));
        // File → Open recent, under Open: the recent albums as the menu opens.
        ((MenuItem)MainMenu.Items[0]!).Items.Insert(2, Submenu(Strings.OpenRecent, RecentEntries));
        // Alt used with a pointer press or wheel turn: the menu its key-up opens is closed again.
        AddHandler(KeyDownEvent, Window_PreviewKeyDown, RoutingStrategies.Tunnel, true);
        AddHandler(KeyUpEvent, Window_PreviewKeyUp, RoutingStrategies.Tunnel, true);
        AddHandler(PointerPressedEvent, Window_PreviewPointerPressed, RoutingStrategies.Tunnel, true);
        AddHandler(PointerWheelChangedEvent, Window_PreviewPointerWheelChanged, RoutingStrategies.Tunnel, true);
        // On the window, so it runs after the menu's own handler has moved the keys to its first item.
        AddHandler(MenuBase.OpenedEvent, (s, e) => { if (e.Source == MainMenu) MainMenu_Opened(s, e); });
        if (OperatingSystem.IsMacOS()) WireSystemMenu();
    }

    /// <summary>macOS's own menu bar: About under the app menu (HelpMenu leaves it out there), Help with the
    /// update check beside the window's menus.</summary>
    private void WireSystemMenu()
    {
        static NativeMenuItem Item(string header, EventHandler click)
        {
            var item = new NativeMenuItem(header);
            item.Click += click;
            return item;
        }
        NativeMenu.SetMenu(Application.Current!, new NativeMenu { Item(Strings.AboutGALREVIK2, AboutButton_Click) });
        var help = new NativeMenu();
        if (!AppPaths.FromStore) help.Add(Item(Strings.CheckForUpdates, Help_CheckForUpdates));
        help.Opening += Help_SystemMenuBar;
        NativeMenu.SetMenu(this, new NativeMenu { new NativeMenuItem(Strings.Help) { Menu = help } });
    }

    /// <summary>A menu item whose rows are filled in each time it opens.</summary>
    private MenuItem Submenu(string header, Func<IEnumerable<MenuEntry>> entries)
    {
        var item = new MenuItem { Header = header };
        // One placeholder row makes it a submenu; opening replaces it with the current rows.
        item.Items.Add(new Separator());
        item.SubmenuOpened += (_, e) =>
        {
            if (e.Source != item) return;
            item.Items.Clear();
            Fill(item.Items, entries());
        };
        return item;
    }

    /// <summary>The rows of a menu, in order: separators, commands with their key, ticks and tips, submenus.</summary>
    private void Fill(ItemCollection items, IEnumerable<MenuEntry> entries)
    {
        foreach (var entry in entries)
        {
            if (entry.IsSeparator) { items.Add(new Separator()); continue; }
            var item = entry.Items is { } sub ? Submenu(entry.Header, sub) : new MenuItem { Header = entry.Header };
            item.IsEnabled = entry.Enabled;
            item.InputGesture = entry.Gesture;
            if (entry.Checked is { } ticked)
            {
                item.ToggleType = MenuItemToggleType.CheckBox;
                item.IsChecked = ticked;
            }
            if (entry.Tip is { } tip) ToolTip.SetTip(item, tip);
            if (entry.Run is { } run) item.Click += (_, _) => run();
            items.Add(item);
        }
    }

    /// <summary>A control that opens a menu when clicked, its rows filled as it opens.</summary>
    private void AttachMenu(Control target, Action<ItemCollection> fill)
    {
        if (target is Button button) button.Click += (_, _) => ShowMenu(target, fill);
        else target.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(target).Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            ShowMenu(target, fill);
        };
    }

    /// <summary>Opens a menu under the control, filled now.</summary>
    private void ShowMenu(Control target, Action<ItemCollection> fill)
    {
        _shownMenu?.Hide();
        _shownMenu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedRight };
        fill(_shownMenu.Items);
        _shownMenu.ShowAt(target);
    }
}
