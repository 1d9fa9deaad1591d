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
    }
}
