using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using TalbeLor.Desktop.Services;

namespace TalbeLor.Desktop;

/// <summary>
/// One running copy per user and data folder: a second start hands what it was asked to open to
/// the copy that is already running, over a local pipe, and ends.
/// </summary>
public static class SingleInstance
{
    /// <summary>The pipe of the copy that works in this data folder (a copy with another LAYON_DATA_DIR is left alone).</summary>
    private static string PipeName => "GALREVIK-" + Environment.UserName + "-"
        + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(AppPaths.DataDir)))[..12];

    /// <summary>The file this start was asked to open, or null; what a hand-off sends.</summary>
    public static string? ActivateArg { get; set; }

    /// <summary>
    /// Called in the running copy, on a worker thread, with the file a later start handed over
    /// (null when it had none).
    /// </summary>
    public static Action<string?>? Activated { get; set; }

    /// <summary>
    /// True when a running copy took the hand-off, so this start should end. Otherwise this copy
    /// becomes the one that listens, and false is returned.
    /// </summary>
    public static bool TryHandOff()
    {
        // Nobody listening means this is the first copy, which then listens itself.
        if (Send(PipeName, ActivateArg ?? "")) return true;
        Listen(PipeName, line => Activated?.Invoke(string.IsNullOrEmpty(line) ? null : line), "single instance");
        return false;
    }

    /// <summary>Writes one line to the copy listening on this pipe; false when none is.</summary>
    internal static bool Send(string pipe, string line)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipe, PipeDirection.Out);
            client.Connect(300);
            using var writer = new StreamWriter(client);
            writer.WriteLine(line);
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the lines later starts send on this pipe, for as long as this copy runs. The pipe is
    /// opened before this returns, so a start right after this one finds it.
    /// </summary>
    internal static void Listen(string pipe, Action<string?> received, string what)
    {
        NamedPipeServerStream Open() =>
            new(pipe, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        NamedPipeServerStream? next;
        try
        {
            next = Open();
        }
        catch (IOException ex)
        {
            Log.Error(what + ": the pipe could not be opened", ex);
            return;
        }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    await using var server = next ?? Open();
                    next = null;
                    await server.WaitForConnectionAsync();
                    using var reader = new StreamReader(server);
                    received(await reader.ReadLineAsync());
                }
                catch (Exception ex)
                {
                    Log.Error(what + ": hand-off failed", ex);
                    await Task.Delay(1000);
                }
            }
        });
    }
}
