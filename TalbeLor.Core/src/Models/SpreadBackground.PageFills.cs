namespace TalbeLor.Core.Models
{
    /// <summary>
    /// A spread-level background definition: either one picture or many
    /// pictures spread across the open spread. Always describes one
    /// open book (two stacked pages).
    ///
    /// <para><see cref="PerPage"/> is a render flag, not a data flag:
    /// when false the whole spread is one picture covering both pages;
    /// when true <see cref="Left"/> and <see cref="Right"/> each
    /// describe their own page's fill. Keeping the three <see
    /// cref="PageFill"/>s always populated (rather than, say, keeping
    /// only the active one) means toggling a <see cref="PerPage"/>
    /// checkbox back and forth can't lose whatever the other mode's
    /// fill was configured with.</para>
    /// </summary>
    public sealed partial class SpreadBackground
    {
        /// <summary>
        /// No summary of its own; the class summary covers it. Flipping it only changes which fills
        /// are rendered, so the unused fills keep their settings.
        /// </summary>
        public bool PerPage { get; set; }
        /// <summary>
        /// Deep copy: each fill is cloned, so editing the copy never changes this instance. A null
        /// fill comes back as a fresh default PageFill, so a clone always has all three fills set.
        /// </summary>
        public SpreadBackground Clone() => new()
        {
            ColorHex = ColorHex,
            ImagePath = ImagePath,
            Fill = Fill?.Clone(),
            PerPage = PerPage,
            Whole = Whole?.Clone() ?? new(),
            Left = Left?.Clone() ?? new(),
            Right = Right?.Clone() ?? new(),
        };

        /// <summary>
        /// Fill for the whole open spread, used when
        /// <see cref="PerPage"/> is false.
        /// </summary>
        public PageFill Whole { get; set; } = new PageFill();

        /// <summary>Fill for the left page, used when <see cref="PerPage"/> is true.</summary>
        public PageFill Left { get; set; } = new PageFill();

        /// <summary>Fill for the right page, used when <see cref="PerPage"/> is true.</summary>
        public PageFill Right { get; set; } = new PageFill();
    }
}
