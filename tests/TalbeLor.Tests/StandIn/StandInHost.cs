using System.Runtime.CompilerServices;
using TalbeLor.StandIn;
using Xunit;

namespace TalbeLor.Tests.StandIn;

/// <summary>
/// The stand-in server, started in the test process before any test runs, on a free loopback port.
/// TALBELOR_SERVER points every client at it: the clients read it once, when first used.
/// </summary>
internal static class StandInHost
{
    public static string DataDir { get; } = Path.Combine(Path.GetTempPath(), "talbelor-tests", "standin-" + Guid.NewGuid().ToString("N"));

#pragma warning disable CA2255 // the clients must see the address before the first one is made
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Start()
    {
        var app = StandInServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"], DataDir);
        app.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("TALBELOR_SERVER", app.Urls.First());
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        };
    }
}

/// <summary>Tests that set <c>LicenseState.Current</c>, the process-wide licence, run alone.</summary>
[CollectionDefinition("LicenceState", DisableParallelization = true)]
public sealed class LicenceStateCollection;
