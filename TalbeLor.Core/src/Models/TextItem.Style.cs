namespace TalbeLor.Core.Models
{
    /// <summary>
    /// A free-standing text box on a spread, positioned in spread-mm
    /// coordinates from the spread's top-left corner (across both
    /// pages — spread text is not clipped to one page).
    /// </summary>
    public sealed partial class TextItem
    {
        /// <summary>
        /// Output-resolution multiplier (100% = 1.0).
        /// </summary>
        public double Scale { get; set; } = 1;
        /// <summary>
        /// Zero, the default, means no border width.
        /// </summary>
        public double BorderPt { get; set; }
        public string BorderColorHex { get; set; } = "#000000";
        public bool Bold { get; set; }
        public bool Italic { get; set; }
    }
}
