using System.Text.Json.Serialization;

namespace TalbeLor.Core.Models;

/// <summary>
/// The album's cover: ONE flat image — the full wrap from the producer's template —
/// an editable copy of a <see cref="CoverTemplate"/>. Its SINGLE photo box spans the
/// front panel.
/// </summary>
public sealed class Cover
{
    public string TemplateId { get; set; } = string.Empty;
    public string TemplateName { get; set; } = string.Empty;
    public int WidthPx { get; set; }
    public int HeightPx { get; set; }
    public double Dpi { get; set; } = 300;
    /// <summary>
    /// Pixels are converted at 25.4 mm per inch. Example: 3543 px at 300 dpi is about 300 mm. A DPI
    /// of zero or below gives 0 instead of dividing.
    /// </summary>
    [JsonIgnore] public double WidthMm => Dpi > 0 ? WidthPx / Dpi * 25.4 : 0;
    [JsonIgnore] public double HeightMm => Dpi > 0 ? HeightPx / Dpi * 25.4 : 0;

    public List<CoverGuide> Guides { get; set; } = new();
    public CoverRect? SafeRectMm { get; set; }
    public CoverRect? PhotoRectMm { get; set; }
    public SpreadBackground Background { get; set; } = new();
    /// <summary>The editable photo box(es) on the front panel — usually one.</summary>
    public List<PhotoBox> Items { get; set; } = new();
    /// <summary>Text on the cover.</summary>
    public List<TextItem> Texts { get; set; } = new();

    /// <summary>
    /// Build an empty cover cloned from a template. The front panel's one photo box
    /// spans the template photo frame (or the whole wrap when the producer shipped no
    /// template photo frame). Its size/position/crop is what the photographer edits
    /// later, one photo at a time.
    /// </summary>
    public static Cover FromTemplate(CoverTemplate template)
    {
        // Guides and rectangles are copied into new objects, so later cover edits never change the
        // template.
        var cover = new Cover
        {
            TemplateId = template.Id,
            TemplateName = template.Name,
            WidthPx = template.WidthPx,
            HeightPx = template.HeightPx,
            Dpi = template.Dpi,
            Guides = template.Guides
                .Select(g => new CoverGuide { Vertical = g.Vertical, PositionMm = g.PositionMm })
                .ToList(),
            SafeRectMm = template.SafeRectMm is null
                ? null
                : new CoverRect
                {
                    XMm = template.SafeRectMm.XMm,
                    YMm = template.SafeRectMm.YMm,
                    WidthMm = template.SafeRectMm.WidthMm,
                    HeightMm = template.SafeRectMm.HeightMm
                },
            PhotoRectMm = template.PhotoRectMm is null
                ? null
                : new CoverRect
                {
                    XMm = template.PhotoRectMm.XMm,
                    YMm = template.PhotoRectMm.YMm,
                    WidthMm = template.PhotoRectMm.WidthMm,
                    HeightMm = template.PhotoRectMm.HeightMm
                }
        };
        // With no template photo frame, the photo box spans the whole wrap from its top-left
        // corner.
        var r = cover.PhotoRectMm ?? new CoverRect { XMm = 0, YMm = 0, WidthMm = cover.WidthMm, HeightMm = cover.HeightMm };
        // Only one box is added, always with the fixed id "cover_photo".
        cover.Items.Add(new PhotoBox
        {
            Id = "cover_photo",
            XMm = r.XMm,
            YMm = r.YMm,
            WidthMm = r.WidthMm,
            HeightMm = r.HeightMm
        });
        return cover;
    }
}
