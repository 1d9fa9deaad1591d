using TalbeLor.Rendering;

namespace TalbeLor.Desktop.Views;

/// <summary>
/// What the social export was asked for: the layout, whether to sign it,
/// the studio and the corner the signature sits in. The signature line is
/// null when unsigned.
/// </summary>
/// <param name="Studio">Who signed these photos.</param>
/// <param name="Corner">Which corner they sit in.</param>
public sealed record SocialExportChoice(
    SocialLayout Layout, bool Signed, string Studio, SignatureCorner Corner)
{
    /// <summary>
    /// Computed on each read from Studio, so the studio name is kept even when unsigned and only
    /// ignored while Signed is false.
    /// </summary>
    public string? Signature => Signed ? SocialExport.SignatureLine(Studio) : null;
}
