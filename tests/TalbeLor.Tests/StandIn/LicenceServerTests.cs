using TalbeLor.Services.Licensing;
using TalbeLor.Tests.Services;
using Xunit;

namespace TalbeLor.Tests.StandIn;

public class LicenceServerTests
{
    [Fact]
    public async Task Activation_sign_in_and_validation_are_refused()
    {
        using var dir = new TempFolder();
        var store = new LicenseStore(dir.Path);
        var gate = new LicenseGate(new LicenseApiClient(), store);

        var activation = await gate.ActivateAsync("TLR-1234-5678");
        // Neither flag may be set: the server answered and said no, which is not the same as being
        // unreachable.
        Assert.False(activation.Success || activation.NetworkError);
        Assert.Contains("stand-in", activation.Error);
        Assert.False((await gate.RequestCodeAsync("me@studio.example")).Ok);
        Assert.False((await gate.SignInAsync("me@studio.example", "123456")).Success);
        // None of the refused calls wrote a licence into the store.
        Assert.Null(store.Load());

        // A refused validation takes the stored licence away and asks for activation.
        store.Save(new StoredLicense { Key = "TLR-1234-5678", DeviceId = DeviceIdentity.DeviceId });
        // The licence saved just above is the one validated here.
        var check = await gate.CheckAsync();
        Assert.Equal(GateOutcome.NeedsActivation, check.Outcome);
        Assert.Contains("stand-in", check.Message);
        Assert.Null(store.Load());
        Assert.False((await new LicenseApiClient().DeactivateAsync("TLR-1234-5678")).Ok);
    }

    [Fact]
    public async Task Album_unlock_is_refused_and_leaves_no_receipt()
    {
        using var dir = new TempFolder();
        string[] photos = ["a1b2c3d4e5f60718"];
        var answer = await AlbumUnlockClient.AskAsync("TLR-1234-5678", "album-1", 12, photos, dryRun: true);
        Assert.False(answer.Allowed || answer.NetworkError);
        Assert.Contains("stand-in", answer.Error);

        var unlocked = new UnlockedAlbums(dir.Path);
        // Recording the refused answer's receipt must not make the album count as unlocked for
        // these photos.
        unlocked.Add("TLR-1234-5678", "album-1", photos, answer.Receipt);
        Assert.False(unlocked.Contains("TLR-1234-5678", "album-1", photos));
    }
}
