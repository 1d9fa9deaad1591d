using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using TalbeLor.Core.Models;
using TalbeLor.Core.Services;
using TalbeLor.Desktop.Services;
using TalbeLor.Desktop.Texts;
using TalbeLor.Desktop.Views;
using TalbeLor.Services;
using TalbeLor.Services.Licensing;
using TalbeLor.Tests.StandIn;
using TalbeLor.Tests.Storage;
using Xunit;

using static TalbeLor.Tests.Desktop.MainWindowTests;

namespace TalbeLor.Tests.Desktop.Jobs;

/// <summary>
/// The jobs of start-up, licence and account, album files and the program's settings and help,
/// each reached from the main window as a user reaches it, with the stand-in server for what calls
/// a server. The refused gate and the activation window, --roundtrip and the second launch have
/// their tests in MainWindowTests, DialogTests, ProgramModesTests and DesktopServicesTests.
/// </summary>
[Collection("LicenceState")]
public class StartAndFilesJobsTests
{
    [Fact]
    public void TheLicenceMenu_ShowsTheLicence_RefreshKeepsIt_DeactivatingIsRefused() => HeadlessUi.Run(() =>
    {
        var window = Open();
        var button = window.FindControl<Button>("LicenseButton")!;
        Assert.True(button.IsVisible);
        Assert.Equal(Strings.Licensed, Text(window, "LicenseText"));

        Click(button);
        Assert.Equal(["GALREVIK-••••", Strings.FullLicence + " · " + DeviceIdentity.DeviceName, Strings.RefreshShowWhatIBought,
            Strings.ManageYourAccount, Strings.DeactivateThisComputer, Strings.CheckForUpdates], Rows(window));

        // The licence server refuses to refresh the stored licence: what this computer holds stays as it is.
        var licence = LicenseState.Current!;
        var store = new LicenseStore(AppPaths.DataDir);
        store.Save(licence);
        Pick(window, Strings.RefreshShowWhatIBought);
        Pump(Task.Delay(1000));
        Assert.Same(licence, LicenseState.Current);
        store.Delete();

        // Help → Licence & account opens the same box; deactivating asks first, then says why it can't.
        Menu(window, Strings.Help, Strings.LicenseAccount);
        Pick(window, Strings.DeactivateThisComputer);
        var ask = Dialog<InfoDialog>(window);
        Assert.Equal(Strings.DeactivateThisComputer2, Text(ask, "TitleText"));
        Click(ask.FindControl<Button>("OkButton")!);
        var refused = Dialog<InfoDialog>(window, d => Text(d, "TitleText") == Strings.CouldnTDeactivate);
        Assert.Contains("stand-in", Text(refused, "MessageText"));
        Click(refused.FindControl<Button>("OkButton")!);
        Assert.True(window.IsVisible);
        Assert.Same(licence, LicenseState.Current);
        window.Close();
    });

    [Fact]
    public void WithNoCredits_BuyTakesThePlaceOfExport_AndTheRefusedUnlockLetsNothingOut()
    {
        var album = Album(DesktopData.Folder(), 2);
        HeadlessUi.Run(() =>
        {
            var window = Open(new StoredLicense { Key = "GALREVIK-TEST-0005", LicenseType = "trial", Plan = "credits" });
            try
            {
                Assert.Equal(Language.Count(0, Strings.AlbumCreditCountOne, Strings.AlbumCredits), Text(window, "LicenseText"));
                Assert.True(window.FindControl<Button>("LicenseButton")!.Classes.Contains("warning"));
                window.OpenAlbum(album);
                Pump();
                Assert.True(window.FindControl<Button>("BuyButton")!.IsVisible);
                Assert.False(window.FindControl<Button>("ExportButton")!.IsVisible);

                // Buy opens the buying page; coming back to the window asks the licence server again.
                Click(window.FindControl<Button>("BuyButton")!);
                Assert.True(Field<bool>(window, "_buyingOpened"));
                window.Activate();
                Pump();
                Assert.False(Field<bool>(window, "_buyingOpened"));
                Click(window.FindControl<Button>("LicenseButton")!);
                Assert.Contains(Strings.BuyAlbumCreditsAPlanOrTheLicenceForLife, Rows(window));

                // Exporting asks the licence server to let the album out: it refuses, and nothing is exported or kept.
                window.KeyPress(Key.E, RawInputModifiers.Control, PhysicalKey.E, "e");
                var refused = Dialog<InfoDialog>(window);
                Assert.Equal(Strings.ThisAlbumCanTGoOut, Text(refused, "TitleText"));
                Assert.Contains("stand-in", Text(refused, "MessageText"));
                Click(refused.FindControl<Button>("OkButton")!);
                Assert.Empty(window.OwnedWindows.OfType<ExportWindow>());
                Assert.False(File.Exists(Path.Combine(AppPaths.DataDir, "unlocked-albums.json")));
                Assert.True(window.FindControl<Button>("BuyButton")!.IsVisible);
                window.Close();
            }
            finally { LicenseState.Current = null; }
        });
    }

    [Fact]
    public void TheOfferBanner_ShowsTheShopsOffer_ToATrialOnly_UntilDismissed() => HeadlessUi.Run(() =>
    {
        var offer = Path.Combine(StandInHost.DataDir, "offer.json");
        void Shop(string name) => File.WriteAllText(offer, $$"""
            {"active":true,"name":"{{name}}","headline":"Spring sale","offer_price":"99 €","full_price":"149 €",
             "ends_at":"{{DateTimeOffset.UtcNow.AddHours(2):O}}","url":"https://vendor.example/spring"}
            """);
        var window = Open(new StoredLicense { Key = "GALREVIK-TEST-0007", LicenseType = "trial" });
        try
        {
            // The check runs 8 s after a start that passed the gate, then every 30 minutes.
            Shop("spring");
            CheckOffer(window);
            var banner = window.FindControl<Control>("OfferBanner")!;
            Assert.True(banner.IsVisible);
            Assert.Equal(("Spring sale", "99 €", "149 €"), (Text(window, "OfferHeadline"), Text(window, "OfferPrice"), Text(window, "OfferFullPrice")));
            Assert.Contains("01:59:", Text(window, "OfferCountdown"));

            Click(Button(window, Strings.GetIt));
            Assert.True(Field<bool>(window, "_buyingOpened"));
            Click(Button(window, "✕"));
            Assert.False(banner.IsVisible);
            CheckOffer(window);
            Assert.False(banner.IsVisible);

            // Another offer comes back after a dismissal, but never to a full licence.
            Shop("summer");
            CheckOffer(window);
            Assert.True(banner.IsVisible);
            LicenseState.Current = MainWindowSelfTestLicence();
            CheckOffer(window);
            Assert.False(banner.IsVisible);
            window.Close();
        }
        finally
        {
            File.Delete(offer);
            LicenseState.Current = null;
        }
    });

    [Fact]
    public void ANewAlbum_TakesACustomSizeFromTheLabsPsdTemplate() => HeadlessUi.Run(() =>
    {
        var folder = DesktopData.Folder();
        // The lab's spread: two 200 × 250 mm pages at 254 dpi, guides for 3 mm of bleed, 10 mm of safe margin and the fold.
        var psd = PsdFile.Write(4060, 2560, 254, (30, true), (130, true), (2030, true), (3930, true), (4030, true),
            (30, false), (130, false), (2430, false), (2530, false));
        var window = Open();
        Menu(window, Strings.File, Strings.NewAlbum2);
        var dialog = Dialog<NewAlbumWindow>(window);
        Set(dialog, "NameBox", "Wedding");
        Set(dialog, "FolderBox", folder);

        Pickers.Answer(psd);
        var card = dialog.GetVisualDescendants().OfType<Border>().Single(b => b.Name == "CustomCard");
        var at = card.TranslatePoint(new Point(20, 20), dialog)!.Value;
        dialog.MouseDown(at, MouseButton.Left);
        dialog.MouseUp(at, MouseButton.Left);
        var custom = Dialog<CustomSizeWindow>(dialog);
        Click(Button(custom, Strings.ChoosePsd));
        Pump(Task.Delay(200));
        Assert.True(custom.FindControl<Control>("TemplateInfoPanel")!.IsVisible);
        Set(custom, "NameBox", "Lab 30x20");
        Click(Button(custom, Strings.UseThisSize));
        Pump();
        Assert.Contains(SizePresets.Own(), p => p.Name == "Lab 30x20");
        Click(dialog.FindControl<Button>("CreateButton")!);
        Pump();

        var file = Path.Combine(folder, "Wedding.acalbum");
        Assert.True(File.Exists(file));
        Assert.Equal("Wedding", Text(window, "AlbumTitle"));
        var album = Serializer.Deserialize(File.ReadAllText(file)).Album;
        Assert.Equal((200, 250, 254, 3, 10), (album.PageWidthMm, album.PageHeightMm, album.Dpi, album.BleedMm, album.SafeMarginMm));
        Assert.Equal(file, RecentAlbums.List()[0]);
        foreach (var own in SizePresets.Own().Where(p => p.Name == "Lab 30x20")) SizePresets.Remove(own);
        window.Close();
    });

    [Fact]
    public void AlbumsOpenFromTheMenuAndTheRecentLists_AfterUnsavedWorkIsSettled()
    {
        var (first, second) = (Album(DesktopData.Folder(), 2, "Harbour"), Album(DesktopData.Folder(), 2, "Garden"));
        HeadlessUi.Run(() =>
        {
            var window = Open();
            Pickers.Answer(second);
            Menu(window, Strings.File, Strings.Open2);
            Assert.Equal("Garden", Text(window, "AlbumTitle"));
            Pickers.Answer(first);
            window.KeyPress(Key.O, RawInputModifiers.Control, PhysicalKey.O, "o");
            Assert.Equal("Harbour", Text(window, "AlbumTitle"));
            Assert.Equal(Path.GetDirectoryName(first), SettingsStore.Current.LastFolder);

            // Unsaved work: Cancel stays, Save writes it and goes on to the recent album.
            Click(window.FindControl<Button>("MirrorButton")!);
            Menu(window, Strings.File, Strings.OpenRecent, "Garden");
            Answer(window, Strings.Cancel);
            Assert.Equal("• Harbour", Text(window, "AlbumTitle"));
            Menu(window, Strings.File, Strings.OpenRecent, "Garden");
            Answer(window, Strings.Save);
            Assert.Equal("Garden", Text(window, "AlbumTitle"));
            Assert.True(Serializer.Deserialize(File.ReadAllText(first)).Spreads[0].Mirrored);
            window.Close();

            // The start page lists them, newest first; its toggle hides the list and remembers it.
            window = Open();
            var rows = window.FindControl<StackPanel>("RecentList")!.Children.OfType<Button>().ToList();
            Assert.Equal([second, first], rows.Take(2).Select(ToolTip.GetTip));
            Click(Button(window, Strings.HideRecentAlbums));
            Assert.False(window.FindControl<Control>("RecentPanel")!.IsVisible);
            Assert.False(SettingsStore.Current.StartRecentExpanded);
            Click(Button(window, Strings.RecentAlbums));
            Click(rows[1]);
            Assert.Equal("Harbour", Text(window, "AlbumTitle"));

            // Closing with unsaved work asks; Don't save closes and leaves the file as it was.
            Click(window.FindControl<Button>("MirrorButton")!);
            var closed = false;
            window.Closed += (_, _) => closed = true;
            window.Close();
            Answer(window, Strings.DonTSave);
            Assert.True(closed);
            Assert.True(Serializer.Deserialize(File.ReadAllText(first)).Spreads[0].Mirrored);
        });
    }

    [Fact]
    public void SaveSaveAsAndAutoSave_FollowTheSaveStatusPill()
    {
        var folder = DesktopData.Folder();
        var album = Album(folder, 2);
        HeadlessUi.Run(() =>
        {
            var window = Open();
            window.OpenAlbum(album);
            Assert.Equal(Strings.Saved, Text(window, "SaveStatusText"));

            // The pill's menu: auto-save off makes an edit wait for Ctrl+S.
            var pill = window.FindControl<Control>("SaveStatusPill")!;
            Press(window, pill);
            Pick(window, Strings.OffManualSaveOnly);
            Assert.Equal(0, SettingsStore.Current.AutoSaveMinutes);
            Click(window.FindControl<Button>("MirrorButton")!);
            Assert.Equal(Strings.UnsavedChanges, Text(window, "SaveStatusText"));
            window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
            Pump();
            Assert.Equal(Strings.Saved, Text(window, "SaveStatusText"));
            Assert.Equal(string.Format(Strings.Saved2, "Seaside.acalbum"), Text(window, "ToastText"));

            // Every minute: the pill counts down, and the save waits while a pointer is held.
            Press(window, pill);
            Pick(window, Strings.Every1Minute);
            Click(window.FindControl<Button>("MirrorButton")!);
            Assert.Equal((Strings.Unsaved, Strings.AutoSaveIn1Min), (Text(window, "SaveStatusText"), Text(window, "SaveStatusDetail")));
            SetField(window, "_autoSaveDueUtc", DateTime.UtcNow.AddSeconds(-1));
            SetField(window, "_pointerHeld", true);
            Call(window, "AutoSaveTick");
            Assert.Equal(Strings.Unsaved, Text(window, "SaveStatusText"));
            SetField(window, "_pointerHeld", false);
            Call(window, "AutoSaveTick");
            Assert.Equal(Strings.Saved, Text(window, "SaveStatusText"));
            Assert.False(Serializer.Deserialize(File.ReadAllText(album)).Spreads[0].Mirrored);

            // Save As keeps working in the new file.
            var copy = Path.Combine(folder, "copy", "Seaside 2.acalbum");
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            Pickers.Answer(copy);
            window.KeyPress(Key.S, RawInputModifiers.Control | RawInputModifiers.Shift, PhysicalKey.S, "S");
            Pump();
            Assert.True(File.Exists(copy));
            Assert.Equal("Seaside 2", Text(window, "AlbumTitle"));
            Assert.Equal(copy, RecentAlbums.List()[0]);
            SettingsStore.Current.AutoSaveMinutes = 5;
            SettingsStore.Save();
            window.Close();
        });
    }

    [Fact]
    public void ThemeLanguageAndPlacement_AreRemembered() => HeadlessUi.Run(() =>
    {
        var window = Open();
        var other = Themes.All.First(p => p.Name != Themes.Current.Name);
        Menu(window, Strings.View, Strings.Theme, other.Title);
        Assert.Equal(other.Name, Themes.Current.Name);
        Assert.Equal(other.Name, SettingsStore.Current.Theme);

        // A language takes a restart: Later keeps this window and the choice for the next start.
        SettingsStore.Current.Language = null;
        Menu(window, Strings.View, Strings.LanguageMenu, Language.Available[0].Name);
        Answer(window, Strings.Later);
        Assert.Equal("en", SettingsStore.Current.Language);
        Assert.True(window.IsVisible);
        window.Close();

        // The window opens where it was left, when the gate runs (the self-test skips placement).
        MainWindow.SkipLicenseGate = false;
        SettingsStore.Current.MainWindowX = 40;
        SettingsStore.Current.MainWindowY = 30;
        SettingsStore.Current.MainWindowWidth = 1200;
        SettingsStore.Current.MainWindowHeight = 700;
        SettingsStore.Save();
        window = new MainWindow();
        MainWindow.SkipLicenseGate = true;
        Assert.Equal((1200, 700), (window.Width, window.Height));
        Assert.Equal(new PixelPoint(40, 30), window.Position);
        window.Show();
        Pump();
        window.Width = 1300;
        Pump();
        MainWindow.SkipLicenseGate = false;
        window.Close();
        MainWindow.SkipLicenseGate = true;
        Assert.Equal(1300, SettingsStore.Current.MainWindowWidth);
    });

    [Fact]
    public void CheckForUpdates_SaysUpToDate_OrOffersTheNewestRelease() => HeadlessUi.Run(() =>
    {
        var releases = Path.Combine(StandInHost.DataDir, "releases.json");
        var window = Open();
        try
        {
            Menu(window, Strings.Help, Strings.CheckForUpdates);
            Assert.Equal(Strings.YouReUpToDate, Text(Answer(window, null), "TitleText"));

            var next = $"{Version.Parse(ServiceHost.AppVersion).Major + 1}.0.0";
            File.WriteAllText(releases, $$"""[{"version":"{{next}}","download_url":"https://downloads.example/{{next}}","release_notes":"Faster export."}]""");
            Menu(window, Strings.Help, Strings.CheckForUpdates);
            Click(Button(Dialog<UpdateAvailableWindow>(window), Strings.SkipThisVersion));
            Assert.Equal(next, new TalbeLor.Services.Updates.UpdatePrefs(Path.Combine(AppPaths.DataDir, "update-prefs.json")).SkippedVersion);

            // Asked from the menu, a skipped version is still offered; Download opens its page.
            Click(window.FindControl<Button>("LicenseButton")!);
            Pick(window, Strings.CheckForUpdates);
            Click(Button(Dialog<UpdateAvailableWindow>(window), Strings.Download));
            Assert.Contains($"https://downloads.example/{next}", Opener.Wait());
            Assert.True(window.IsVisible);
            window.Close();
        }
        finally { File.Delete(releases); }
    });

    [Fact]
    public void HelpReportsAProblem_OpensTheLogAndTheTutorials_AndSaysWhatThisIs() => HeadlessUi.Run(() =>
    {
        var window = Open();
        Menu(window, Strings.Help, Strings.ReportAProblem);
        var form = Dialog<SupportTicketWindow>(window);
        var boxes = form.GetVisualDescendants().OfType<TextBox>().ToList();
        Click(Button(form, Strings.Send));
        Assert.Contains(form.GetVisualDescendants().OfType<TextBlock>(), t => t.IsVisible && t.Text == Strings.PleaseFillInYourNameEmailSubjectAndMessage);
        foreach (var (box, text) in boxes.Zip(["Ana", "ana@studio.example", "Export", "Printing hangs on the cover."])) box.Text = text;
        Click(Button(form, Strings.Send));
        Assert.Equal(Strings.MessageSent, Text(Answer(window, null), "TitleText"));
        var ticket = Directory.GetFiles(Path.Combine(StandInHost.DataDir, "support")).Select(File.ReadAllText).Single(t => t.Contains("Printing hangs on the cover."));
        Assert.Contains(LicenseState.Current!.Key, ticket);

        Menu(window, Strings.Help, Strings.OpenDiagnosticsLog);
        Assert.Contains(Path.GetDirectoryName(Log.FilePath)!, Opener.Wait());
        Menu(window, Strings.Help, Strings.VideoTutorialsYouTube);
        Assert.Contains("https://tutorials.example/album-design", Opener.Wait());
        Click(window.FindControl<Button>("TutorialsButton")!);
        Assert.Contains("https://tutorials.example/album-design", Opener.Wait());

        Menu(window, Strings.Help, Strings.AboutGALREVIK2);
        Assert.Contains(ServiceHost.AppVersion, Text(Answer(window, null), "MessageText"));
        window.Close();
    });

    // ---- the main window, as the program's headless modes open it ----------------------------

    /// <summary>The window shown with the gate skipped (Program.HeadlessModes.cs), behind <paramref name="licence"/>
    /// or, without one, the program's own self-test licence; the pickers answer what a test queues.</summary>
    private static MainWindow Open(StoredLicense? licence = null)
    {
        Pickers.Use();
        Opener.Use();
        LicenseState.Current = licence;
        return MainWindowTests.Open(new MainWindow { Width = 1440, Height = 900 });
    }

    private static readonly ProjectSerializer Serializer = new();

    private static StoredLicense MainWindowSelfTestLicence() =>
        (StoredLicense)typeof(MainWindow).GetMethod("SelfTestLicence", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

    /// <summary>What the offer check finds, as its timer runs it.</summary>
    private static void CheckOffer(MainWindow window)
    {
        var check = (Task)typeof(MainWindow).GetMethod("CheckOfferAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, null)!;
        Pump(check);
    }

    /// <summary>The window of type <typeparamref name="T"/> that <paramref name="owner"/> opened, once it is open.</summary>
    private static T Dialog<T>(Window owner, Func<T, bool>? which = null) where T : Window
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < 20000)
        {
            Pump();
            if (owner.OwnedWindows.OfType<T>().LastOrDefault(w => which?.Invoke(w) ?? true) is { } open) return open;
            Thread.Sleep(15);
        }
        throw new TimeoutException(typeof(T).Name + " did not open");
    }

    /// <summary>Answers the info dialog that opens with the button named <paramref name="button"/> (OK when null).</summary>
    private static InfoDialog Answer(Window owner, string? button)
    {
        var dialog = Dialog<InfoDialog>(owner);
        Click(button is null ? dialog.FindControl<Button>("OkButton")! : Button(dialog, button));
        return dialog;
    }

    private static void Click(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        Pump();
    }

    private static void Click(MenuItem item)
    {
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Pump();
    }

    /// <summary>A left click on a control that wears a menu (the save-status pill).</summary>
    private static void Press(Window window, Control target)
    {
        Pump();
        MainWindowTests.Press(window, target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value);
    }

    private static Button Button(Window window, string content) =>
        window.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && (Equals(b.Content, content)
            || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == content)));

    private static void Set(Window window, string name, string text) => window.FindControl<TextBox>(name)!.Text = text;

    /// <summary>Opens the main menu along <paramref name="path"/> and clicks its last row.</summary>
    private static void Menu(MainWindow window, params string[] path)
    {
        ItemsControl menu = window.FindControl<Menu>("MainMenu")!;
        var opened = new List<MenuItem>();
        MenuItem row = null!;
        foreach (var header in path)
        {
            row = menu.Items.OfType<MenuItem>().First(i => (string?)i.Header == header);
            if (header == path[^1]) break;
            row.IsSubMenuOpen = true;
            Pump();
            opened.Add(row);
            menu = row;
        }
        foreach (var open in Enumerable.Reverse(opened)) open.IsSubMenuOpen = false;
        Click(row);
    }

    /// <summary>The rows of the menu a button or pill opened last.</summary>
    private static List<string> Rows(MainWindow window)
    {
        var rows = Flyout(window).Items.OfType<MenuItem>().Select(i => (string)i.Header!).ToList();
        Flyout(window).Hide();
        return rows;
    }

    /// <summary>Clicks a row of that menu, which closes it.</summary>
    private static void Pick(MainWindow window, string header)
    {
        var flyout = Flyout(window);
        var row = flyout.Items.OfType<MenuItem>().First(i => (string?)i.Header == header);
        flyout.Hide();
        Click(row);
    }

    private static MenuFlyout Flyout(MainWindow window) => Field<MenuFlyout>(window, "_shownMenu");

    private static T Field<T>(MainWindow window, string name) =>
        (T)typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;

    private static void SetField(MainWindow window, string name, object value) =>
        typeof(MainWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, value);

    private static void Call(MainWindow window, string name)
    {
        typeof(MainWindow).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(window, null);
        Pump();
    }

    /// <summary>The system's opener (xdg-open, which the program hands web links and folders to) as a
    /// script first on the PATH that writes down what it was asked to open.</summary>
    private static class Opener
    {
        private static readonly string Dir = DesktopData.Folder();
        private static readonly string Opened = Path.Combine(Dir, "opened.txt");

        static Opener()
        {
            var script = Path.Combine(Dir, "xdg-open");
            File.WriteAllText(script, $"#!/bin/sh\necho \"$@\" >> '{Opened}'\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("PATH", Dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>Puts the script in place (the first use does).</summary>
        public static void Use() { }

        /// <summary>What was opened since the last call, once something was.</summary>
        public static string Wait()
        {
            for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 10000 && !File.Exists(Opened); Thread.Sleep(20)) { }
            Thread.Sleep(50);
            var text = File.ReadAllText(Opened);
            File.Delete(Opened);
            return text;
        }
    }
}
