using System.Reflection;

namespace TalbeLor.Services;

/// <summary>
/// Plumbing the extracted services need from the host, wired once at startup — the
/// shared server's base URL, the app version, and the adopted crash/update logging streams.
/// </summary>
public static class ServiceHost
{
    /// <summary>The shared server's base address.</summary>
    public const string BaseUrl = "https://vendor.example";

    /// <summary>The project's admin/account sign-in surface.</summary>
    public const string AccountPortalUrl = BaseUrl + "/account/";

    /// <summary>
    /// Accepts only absolute https links whose host is the server or one of its subdomains; null,
    /// blank or relative input is rejected, and the host check ignores case.
    /// </summary>
    public static bool IsOwnLink(string url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && (uri.Host.Equals("vendor.example", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase));

    /// <summary>Returns the link when it points at the shared server, otherwise the fallback.</summary>
    public static string OwnLinkOr(string url, string fallback = BaseUrl) =>
        IsOwnLink(url) ? url.Trim() : fallback;

    /// <summary>
    /// The address a client talks to: the one its code names, unless the setting TALBELOR_SERVER
    /// points every client at another server (a stand-in on this machine).
    /// </summary>
    public static string Address(string own) =>
        System.Environment.GetEnvironmentVariable("TALBELOR_SERVER") is { Length: > 0 } server ? server : own;

    /// <summary>
    /// The user's data folder, for the services that keep a file of their own there. Settable so the
    /// host can hand over its own; LAYON_DATA_DIR is honoured as the diagnostic modes expect.
    /// </summary>
    public static string DataDir { get; set; } =
        System.Environment.GetEnvironmentVariable("LAYON_DATA_DIR") is { Length: > 0 } dir ? dir
            : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "TalbeLorStudio");

    public static string OsInfo => System.Runtime.InteropServices.RuntimeInformation.OSDescription;

    /// <summary>
    /// The real release version, taken from the entry assembly's informational or file
    /// version before falling back to its assembly version.
    /// </summary>
    private static string ResolveVersion()
    {
        var asm = System.Reflection.Assembly.GetEntryAssembly();
        var raw = asm?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
            .InformationalVersion;
        var fileVersion = asm?.GetCustomAttribute<System.Reflection.AssemblyFileVersionAttribute>()?.Version;

        // Build metadata after '+' is dropped first. A candidate such as "2.4" parses with Build
        // -1 and is skipped, so the result always has three parts, e.g. "2.4.1+abc" gives "2.4.1".
        foreach (var candidate in new[] { raw?.Split('+')[0], fileVersion })
        {
            if (System.Version.TryParse(candidate, out var parsed) && parsed.Build >= 0)
                return parsed.ToString(3);
        }

        // With no entry assembly or usable version, the fixed "1.0.0" is reported.
        return asm?.GetName().Version is { } v ? v.ToString(3) : "1.0.0";
    }

    /// <summary>
    /// Settable so the host can override the resolved value at startup.
    /// </summary>
    public static string AppVersion { get; set; } = ResolveVersion();

    /// <summary>Overridable logging streams.</summary>
    public static Action<string> Note { get; set; } = _ => { };

    /// <summary>
    /// Both hooks default to no-ops, so calls made before wiring are dropped rather than failing.
    /// </summary>
    public static Action<string, Exception> Error { get; set; } = (_, _) => { };
}
