/*
 * Tests the licensing client against FixedServer, a fixed ILicenseApi, using files in a temp
 * folder. LicenseGate weighs the server's answer together with what the LicenseStore holds, and it
 * accepts a licence only with a token that verifies. Forged builds tokens that have the right
 * shape but do not verify, so each test checks that such data grants neither a licence nor an
 * album. ClockGuard, LicenseStore and UnlockedAlbums are each checked for what survives into a new
 * instance.
 */
using System.Text.Json;
using TalbeLor.Services.Licensing;
using Xunit;

namespace TalbeLor.Tests.Services;

public class LicensingTests
{
    /// <summary>A licence server that answers every validate call the same way and accepts any key.</summary>
    private sealed class FixedServer(ValidationResult answer) : ILicenseApi
    {
        /// <summary>
        /// Activation succeeds for any key and binds it to this machine's DeviceIdentity.DeviceId,
        /// so any refusal the gate gives comes from its own checks.
        /// </summary>
        public Task<ActivationResult> ActivateAsync(string key, string? code = null, CancellationToken ct = default) =>
            Task.FromResult(new ActivationResult(true, null, new StoredLicense { Key = key, DeviceId = DeviceIdentity.DeviceId }));
        public Task<(bool Ok, string? Error)> RequestCodeAsync(string email, CancellationToken ct = default) =>
            Task.FromResult<(bool, string?)>((true, null));
        /// <summary>
        /// Sign-in ignores the email and the code and activates a fixed second key.
        /// </summary>
        public Task<ActivationResult> SignInAsync(string email, string code, CancellationToken ct = default) => ActivateAsync("KEY-2", null, ct);
        public Task<ValidationResult> ValidateAsync(string key, string? nonce = null, CancellationToken ct = default) => Task.FromResult(answer);
    }

    /// <summary>Well-formed signed text for this key and device, signed with a key the app does not hold.</summary>
    internal static string Forged(object claims) =>
        LicenseSignature.ToBase64Url(JsonSerializer.SerializeToUtf8Bytes(claims)) + "." + LicenseSignature.ToBase64Url(new byte[64]);

    /// <summary>
    /// The claims carry the right key, the right device and a 30-day grace, so the signature is the
    /// token's only flaw.
    /// </summary>
    private static string ForgedToken() => Forged(new { key = "KEY-1", device_id = DeviceIdentity.DeviceId, issued_at = DateTime.UtcNow, grace_days = 30 });

    [Fact]
    public async Task Offline_gate_needs_a_licence_and_a_verifiable_token()
    {
        using var dir = new TempFolder();
        var store = new LicenseStore(dir.Path);
        // A network error leaves the gate with only the store to go on, and the store is empty
        // here.
        var gate = new LicenseGate(new FixedServer(new(ValidationOutcome.NetworkError, null, null)), store);
        Assert.Equal(GateOutcome.NeedsActivation, (await gate.CheckAsync()).Outcome);

        // No key ships, so no token verifies: a stored licence gets no offline grace, but is kept.
        store.Save(new StoredLicense { Key = "KEY-1", DeviceId = DeviceIdentity.DeviceId, Token = ForgedToken() });
        Assert.Null(LicenseClaims.Read(ForgedToken()));
        var result = await gate.CheckAsync();
        // GraceExpired rather than NeedsActivation shows the saved licence was found but not
        // honoured.
        Assert.Equal(GateOutcome.GraceExpired, result.Outcome);
        Assert.Equal("KEY-1", store.Load()?.Key);
    }

    [Fact]
    public async Task A_valid_answer_without_a_verifiable_licence_is_not_believed()
    {
        using var dir = new TempFolder();
        var store = new LicenseStore(dir.Path);
        // The server answers Valid but hands back a forged token.
        var gate = new LicenseGate(new FixedServer(new(ValidationOutcome.Valid, "full", null, Token: ForgedToken())), store);

        var activated = await gate.ActivateAsync("KEY-1");
        // Activation fails and nothing is saved, because the returned token does not verify.
        Assert.False(activated.Success);
        Assert.Null(store.Load());

        store.Save(new StoredLicense { Key = "KEY-1", DeviceId = DeviceIdentity.DeviceId });
        Assert.Equal(GateOutcome.GraceExpired, (await gate.CheckAsync()).Outcome);
        // RefreshAsync also yields null, yet the saved licence stays in the store.
        Assert.Null(await gate.RefreshAsync());
        Assert.NotNull(store.Load());
    }

    [Fact]
    public void Clock_guard_refuses_a_clock_set_back()
    {
        using var dir = new TempFolder();
        var now = DateTime.UtcNow;
        // Each See goes through a fresh ClockGuard on the same folder, so what the guard remembers
        // is on disk. Seeing a time three days back does not lower the latest mark.
        new ClockGuard(dir.Path).See(now);
        new ClockGuard(dir.Path).See(now.AddDays(-3));
        var guard = new ClockGuard(dir.Path);
        // A day before the latest time seen is refused, a minute before is tolerated, and later
        // times pass.
        Assert.False(guard.Allows(now.AddDays(-1)));
        Assert.True(guard.Allows(now.AddMinutes(-1)));
        Assert.True(guard.Allows(now.AddDays(1)));
    }

    [Fact]
    public void Licence_store_saves_loads_and_deletes()
    {
        using var dir = new TempFolder();
        File.WriteAllText(dir.File("legacy.json"), JsonSerializer.Serialize(new StoredLicense { Key = "OLD" }));
        // The second path is an older licence file, read when the data folder holds none.
        var store = new LicenseStore(dir.File("data"), dir.File("legacy.json"));
        // The older edition's licence is read on Windows only.
        Assert.Equal(OperatingSystem.IsWindows() ? "OLD" : null, store.Load()?.Key);

        store.Save(new StoredLicense { Key = "NEW", Email = "a@b.example", AlbumCredits = 3, Plan = "studio" });
        var loaded = new LicenseStore(dir.File("data")).Load()!;
        Assert.Equal(("NEW", "a@b.example", 3, "studio"), (loaded.Key, loaded.Email, loaded.AlbumCredits, loaded.Plan));

        store.Delete();
        Assert.Null(new LicenseStore(dir.File("data")).Load());
        // A corrupt licence file loads as null instead of throwing.
        File.WriteAllText(store.FilePath, "{ not json");
        Assert.Null(store.Load());
    }

    [Fact]
    public void Unlocked_albums_trust_only_verifiable_receipts()
    {
        using var dir = new TempFolder();
        string[] photos = ["a1b2c3d4e5f60718", "0f1e2d3c4b5a6978"];
        var receipt = Forged(new { key = "KEY-1", album_id = "album-1", photos });
        var albums = new UnlockedAlbums(dir.Path);

        // Add writes nothing to disk when the receipt does not verify.
        albums.Add("KEY-1", "album-1", photos, receipt);
        Assert.False(File.Exists(dir.File("unlocked-albums.json")));

        // A receipt put in the file by hand does not let the album out offline.
        File.WriteAllText(dir.File("unlocked-albums.json"),
            JsonSerializer.Serialize(new[] { new UnlockedAlbums.Entry { Key = "KEY-1", AlbumId = "album-1", Receipt = receipt } }));
        // Contains checks the receipt itself, not only the matching key, album id and photos.
        Assert.False(albums.Contains("KEY-1", "album-1", photos));
    }
}
