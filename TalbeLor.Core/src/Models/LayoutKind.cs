namespace TalbeLor.Core.Models
{
    /// <summary>
    /// Where a layout comes from.
    /// </summary>
    public enum LayoutKind
    {
        /// <summary>
        /// User comes first, so default(LayoutKind) is User.
        /// </summary>
        User,
        Art,
        Trend,
        System,
        /// <summary>
        /// A page laid out freely from a design or mock-up rather than picked from a catalogue.
        /// </summary>
        Freeform,
    }
}
