namespace TalbeLor.Services.Licensing;

/// <summary>Body of POST /api/account/code/ — the address a sign-in code is emailed to.</summary>
internal sealed class CodeRequest
{
    public string Email { get; init; } = "";
    public string DeviceId { get; init; } = "";
}
