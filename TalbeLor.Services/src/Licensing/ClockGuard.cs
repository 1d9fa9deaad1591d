using System.Globalization;
using TalbeLor.Storage;

namespace TalbeLor.Services.Licensing;

/// <summary>
/// Remembers the latest time a licence check has seen, in a file beside the licence, and refuses a
/// clock that reads earlier than that: setting the clock back cannot stretch the offline grace.
/// </summary>
public sealed class ClockGuard(string folder)
{
    /// <summary>How far back the clock may be corrected (a time sync) before it counts as set back.</summary>
    private static readonly TimeSpan Slack = TimeSpan.FromMinutes(10);

    private string FilePath => Path.Combine(folder, "license-clock.txt");

    /// <summary>False when <paramref name="now"/> is earlier than a time already seen.</summary>
    public bool Allows(DateTime now) => Latest() is not { } seen || now >= seen - Slack;

    /// <summary>Moves the remembered time forward to <paramref name="now"/>; an earlier time is not kept.</summary>
    public void See(DateTime now)
    {
        if (Latest() is { } seen && seen >= now) return;
        try
        {
            AtomicFile.WriteAllText(FilePath, now.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception e)
        {
            ServiceHost.Error("Clock guard: could not save", e);
        }
    }

    private DateTime? Latest()
    {
        try
        {
            return File.Exists(FilePath) && DateTime.TryParse(File.ReadAllText(FilePath).Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var seen) ? seen : null;
        }
        catch (Exception e)
        {
            ServiceHost.Error("Clock guard: could not read", e);
            return null;
        }
    }
}
