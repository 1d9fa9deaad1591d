using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace TalbeLor.Desktop.Services;

/// <summary>Starts a new copy of the program, so a change that needs a restart takes effect.</summary>
public static class AppRestart
{
    /// <summary>False when the new copy could not be started; this one then stays as it is.</summary>
    public static bool Start(string? openFile)
    {
        try
        {
            var start = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false };
            // Run through the dotnet host, the program's own assembly is the first argument.
            if (Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet")
                start.ArgumentList.Add(Assembly.GetEntryAssembly()!.Location);
            if (openFile is not null) start.ArgumentList.Add(openFile);
            return Process.Start(start) is not null;
        }
        catch (Exception ex)
        {
            Log.Error("restart failed", ex);
            return false;
        }
    }
}
