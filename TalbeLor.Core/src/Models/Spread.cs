namespace TalbeLor.Core.Models;

/// <summary>
/// One double-page spread. It owns its boxes, texts and elements.
/// </summary>
public sealed class Spread
{
    /// <summary>
    /// Stable id that the proofing refs point to.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Position in the book.
    /// </summary>
    public int Index { get; set; }
    /// <summary>
    /// Id of the layout applied to this spread.
    /// </summary>
    public string LayoutId { get; set; } = string.Empty;
    /// <summary>
    /// Collage provenance: the photo count of the
    /// relevance group the autofiller rolled when it built this spread; null for a
    /// layout chosen some other way.
    /// </summary>
    public int? AutoGridCount { get; set; }
    /// <summary>
    /// Never null after construction.
    /// </summary>
    public SpreadBackground Background { get; set; } = new();
    /// <summary>
    /// Photo boxes on the spread.
    /// </summary>
    public List<PhotoBox> Items { get; set; } = new();
    /// <summary>
    /// Text overlays on the spread.
    /// </summary>
    public List<TextItem> Texts { get; set; } = new();
    /// <summary>
    /// Overlay shapes on the spread.
    /// </summary>
    public List<ElementItem> Elements { get; set; } = new();
    /// <summary>Gap between adjacent photo slots in pt (spread inspector gap widget).</summary>
    public double GapPt { get; set; }
    /// <summary>Mirrored spread.</summary>
    public bool Mirrored { get; set; }
    /// <summary>True when the autofiller built this spread via freeform placement
    /// rather than a grid layout — frameless tilted stacked photos.
    /// Ambient orchestration moves such a spread between neighbours as one group.</summary>
    public bool IsFreeform { get; set; }
    /// <summary>Vertically flipped spread.</summary>
    public bool FlippedVertically { get; set; }
    /// <summary>Built from a mockup: a mockup-authored
    /// spread is already placed and must never be autofilled over. Stamped by the
    /// ordering resolver when it applies a spec; false on every other spread — which
    /// is what lets intent=mockup re-apply repair a plain-wave fallback.</summary>
    public bool FromMockup { get; set; }

    /// <summary>
    /// A deep copy. Collections that are null after loading become empty lists instead of throwing.
    /// </summary>
    public Spread Clone() => new()
    {
        Id = Id,
        Index = Index,
        LayoutId = LayoutId,
        Background = Background?.Clone() ?? new SpreadBackground(),
        Items = Items?.Select(box => box.Clone()).ToList() ?? new List<PhotoBox>(),
        Texts = Texts?.Select(text => text.Clone()).ToList() ?? new List<TextItem>(),
        Elements = Elements?.Select(element => element.Clone()).ToList() ?? new List<ElementItem>(),
        GapPt = GapPt,
        AutoGridCount = AutoGridCount,
        IsFreeform = IsFreeform,
        Mirrored = Mirrored,
        FlippedVertically = FlippedVertically,
        FromMockup = FromMockup
    };
}
