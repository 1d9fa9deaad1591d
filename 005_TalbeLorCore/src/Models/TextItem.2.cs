namespace TalbeLor.Core.Models
{
    /// <summary>
    /// A free-standing text box on a spread, positioned in spread-mm
    /// coordinates from the spread's top-left corner (across both
    /// pages — spread text is not clipped to one page).
    /// </summary>
    public sealed class TextItem
    {
        public string Id { get; set; } = string.Empty;
        public string Text { get; set; } = "Text";
        public string FontFamily { get; set; } = "Segoe UI";
        public double FontSizePt { get; set; } = 24;
        /// <summary>
        /// Output-resolution multiplier (100% = 1.0).
        /// </summary>
        public double Scale { get; set; } = 1;
        /// <summary>
        /// Spread-mm from the spread's top-left corner. It may run past the page fold, because
        /// spread text is not clipped to one page.
        /// </summary>
        public double XMm { get; set; }
        public double YMm { get; set; }
        public string ColorHex { get; set; } = "#FFFFFF";
        /// <summary>
        /// Zero, the default, means no border width.
        /// </summary>
        public double BorderPt { get; set; }
        public string BorderColorHex { get; set; } = "#000000";
        public bool Bold { get; set; }
        public bool Italic { get; set; }

        /// <summary>Optional per-item z-order override.</summary>
        public int? Z { get; set; }

        /// <summary>
        /// Shallow copy. Every field is a string, number, bool or nullable int, so the copy shares
        /// no mutable state with the original.
        /// </summary>
        public TextItem Clone() => (TextItem)MemberwiseClone();
    }
}
