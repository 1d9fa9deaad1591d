using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace TalbeLor.Desktop.Services;

/// <summary>
/// talbelor:// links, which a web page uses to open one ART design in the program
/// (talbelor://design/&lt;slug&gt;). The system starts the program with the link; a copy that is
/// already running takes it over a local pipe, and the main window opens the design once it is
/// attached.
/// </summary>
public static class ArtLinks
{
    public const string Scheme = "talbelor";

    private static readonly string PipeName = "GALREVIK-links-" + Environment.UserName;
    private static readonly object Gate = new();
    private static Action<string>? _handler;
    private static string? _pending;

    /// <summary>
    /// The design slug of the first talbelor:// link among the start arguments, or null. It is
    /// kept for the window this copy opens, should no running copy take it.
    /// </summary>
    public static string? Find(string[] args)
    {
        var slug = args.Select(Slug).FirstOrDefault(s => s is not null);
        if (slug is not null) Deliver(slug);
        return slug;
    }

    /// <summary>Hands the design to a running copy; false when none is listening.</summary>
    public static bool ForwardToRunning(string slug) => SingleInstance.Send(PipeName, slug);

    /// <summary>Takes the links later starts forward, for as long as this copy runs.</summary>
    public static void Listen() =>
        SingleInstance.Listen(PipeName, line => { if (line is { Length: > 0 } slug) Deliver(slug); }, "ART link");

    /// <summary>
    /// Registers talbelor:// for this user, pointing at this program (Windows; the other systems
    /// take the scheme from the installed package).
    /// </summary>
    public static void Register()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var command = $"\"{Environment.ProcessPath}\"";
            // Run through the dotnet host, the program's own assembly comes first.
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet")
                command += $" \"{Assembly.GetEntryAssembly()!.Location}\"";
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            key.SetValue("", "URL:GALREVIK ART");
            key.SetValue("URL Protocol", "");
            using var open = key.CreateSubKey(@"shell\open\command");
            open.SetValue("", command + " \"%1\"");
        }
        catch (Exception ex)
        {
            Log.Error("ART link: the scheme could not be registered", ex);
        }
    }

    /// <summary>
    /// Sends every design link to <paramref name="received"/> on the UI thread, starting with one
    /// that arrived before the window was there.
    /// </summary>
    public static void Attach(Action<string> received)
    {
        string? waiting;
        lock (Gate)
        {
            _handler = received;
            (waiting, _pending) = (_pending, null);
        }
        if (waiting is not null) Dispatcher.UIThread.Post(() => received(waiting));
    }

    private static void Deliver(string slug)
    {
        Action<string>? handler;
        lock (Gate)
        {
            handler = _handler;
            if (handler is null) _pending = slug;
        }
        if (handler is not null) Dispatcher.UIThread.Post(() => handler(slug));
    }

    /// <summary>The slug a talbelor:// link names: its last part (talbelor://design/summer gives "summer").</summary>
    private static string? Slug(string arg)
    {
        if (!Uri.TryCreate(arg, UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase)) return null;
        var last = (uri.Host + uri.AbsolutePath).Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        return last is null ? null : Uri.UnescapeDataString(last);
    }
}
