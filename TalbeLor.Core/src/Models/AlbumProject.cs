/*
 * The saved album project: its name, album settings, optional cover and proofing session, photo
 * list and spreads. A new project starts as a 300 × 300 mm album.
 */
namespace TalbeLor.Core.Models;

public sealed class AlbumProject
{
    public int Version { get; set; } = 1;
    public string ProjectName { get; set; } = "Untitled Album";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string? AlbumId { get; set; }
    public AlbumSettings Album { get; set; } = AlbumSettings.CreateDefaultAlbum();
    public Cover? Cover { get; set; }
    public List<PhotoAsset> Photos { get; set; } = new();
    public List<Spread> Spreads { get; set; } = new();
    public ProofingSession? Proofing { get; set; }
}
