using System;
using System.IO;

namespace TalbeLor.Desktop.Services;

/// <summary>
/// The diagnostics log: one line per note, an error with its exception, in a file in the data
/// folder that Help → Open diagnostics log shows. Writing it never throws.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppPaths.DataDir, "diagnostics.log");

    public static void Note(string message) => Write("note", message);

    public static void Error(string what, Exception? ex = null) =>
        Write("error", ex is null ? what : what + ": " + ex);

    /// <summary>An exception that nothing else handled, caught where the app can carry on.</summary>
    public static void Crash(string what, Exception ex) => Write("CRASH", what + ": " + ex);

    private static void Write(string kind, string text)
    {
        try
        {
            lock (Gate)
            {
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {kind} {text}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // A log that cannot be written (full disk, locked file) is skipped; the app goes on.
        }
    }
}
