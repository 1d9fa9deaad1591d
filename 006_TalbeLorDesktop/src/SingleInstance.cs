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
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            client.Connect(300);
            using var writer = new StreamWriter(client);
            writer.WriteLine(ActivateArg ?? "");
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            // Nobody is listening: this is the first copy.
        }
        // The pipe is opened before this returns, so a start right after this one finds it.
        NamedPipeServerStream server;
        try
        {
            server = Open();
        }
        catch (IOException ex)
        {
            Log.Error("single instance: the pipe could not be opened", ex);
            return false;
        }
        _ = Task.Run(() => ListenAsync(server));
        return false;
    }

    private static NamedPipeServerStream Open() =>
        new(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private static async Task ListenAsync(NamedPipeServerStream first)
    {
        NamedPipeServerStream? next = first;
        while (true)
        {
            try
            {
                await using var server = next ?? Open();
                next = null;
                await server.WaitForConnectionAsync();
                using var reader = new StreamReader(server);
                var line = await reader.ReadLineAsync();
                Activated?.Invoke(string.IsNullOrEmpty(line) ? null : line);
            }
            catch (Exception ex)
            {
                Log.Error("single instance: hand-off failed", ex);
                await Task.Delay(1000);
            }
        }
    }
}
