using System.Security.Cryptography;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TalbeLor.Services.Licensing;

public static partial class DeviceIdentity
{
    public static string DeviceName => Environment.MachineName;

    /// A stable id for this device, hashed so it cannot be read back off the
    /// wire. Stable matters: an unstable id lets people mint a fresh one to
    /// borrow another device's device limit.
    public static string DeviceId { get; } = Compute();

    /// <summary>
    /// Windows: registry MachineGuid plus the machine name, joined with "|". macOS: "mac|" plus the
    /// IOKit UUID. Other systems: "linux|" plus /etc/machine-id. If no platform id is found, the
    /// bare machine name is used. The prefixes keep ids from different sources apart. The result is
    /// 64 lowercase hex characters.
    /// </summary>
    private static string Compute()
    {
        string basis;
        if (OperatingSystem.IsWindows())
        {
            var parts = new List<string>();
            var machineGuid = ReadMachineGuid();
            if (machineGuid is { Length: > 0 })
                parts.Add(machineGuid);
            parts.Add(Environment.MachineName);
            basis = string.Join("|", parts);
        }
        else
        {
            // The platform's own machine id. A machine id is meant to change when the OS or
            // hardware is swapped, which is when a device seat should be free again.
            string? platformId = null;
            if (OperatingSystem.IsMacOS())
            {
                var uuid = ReadPlatformUuid();
                if (uuid is { Length: > 0 })
                    platformId = "mac|" + uuid;
            }

            // /etc/machine-id is read only when no macOS id was found.
            var machineId = platformId is null ? TryRead("/etc/machine-id") : null;
            basis = platformId
                ?? (machineId is { Length: > 0 } ? "linux|" + machineId : Environment.MachineName);
        }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(basis));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    // macOS IOKit's platform id, read through ioreg.
    private static string? ReadPlatformUuid()
    {
        try
        {
            var psi = new ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc is null)
                return null;
            // Output is read asynchronously before waiting so a full pipe cannot stall ioreg until
            // the timeout.
            var output = proc.StandardOutput.ReadToEndAsync();
            // Waits at most 3 seconds; a hung ioreg is killed and the id falls back instead of
            // blocking startup.
            if (!proc.WaitForExit(3000))
            {
                proc.Kill();
                return null;
            }
            var match = PlatformUuid().Match(output.Result);
            return match.Success ? match.Groups[1].Value : null;
        }
        catch { return null; }
    }

    // The registry-recorded machine id. Null when it cannot be read.
    [SupportedOSPlatform("windows")]
    internal static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view is asked for explicitly so a 32-bit process reads the same value as
            // a 64-bit one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }

    private static string? TryRead(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch { return null; /* falls back to the hostname */ }
    }

    /// <summary>
    /// Captures the quoted value after "IOPlatformUUID" = in ioreg's output.
    /// </summary>
    [GeneratedRegex("\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"")]
    private static partial Regex PlatformUuid();
}
