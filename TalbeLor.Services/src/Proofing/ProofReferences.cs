using TalbeLor.Core.Models;
using TalbeLor.Rendering;

namespace TalbeLor.Services.Proofing;

/// <summary>
/// The bridge both proofing engines stand on: the picture that was
/// rendered for a spread, keyed by WHERE in the album it sits.
///
/// Both engines need the same join - reference to spread id to photo
/// box ids - so the join itself lives here once instead of being
/// copied into each engine, where two copies would drift.
/// </summary>
public static class ProofReferences
{
    /// <summary>
    /// Keyed by the order of the spread in the album. ToDictionary throws if two images share an
    /// Order.
    /// </summary>
    public static Dictionary<int, ProofSpreadRef> From(
        IEnumerable<ProofExporter.SpreadJpeg> images) =>
        images.ToDictionary(
            image => image.Order,
            image => new ProofSpreadRef
            {
                SpreadId = image.SpreadId,
                PhotoBoxIds = image.Photos.Select(photo => photo.BoxId).ToList(),
            });
}
