namespace TalbeLor.Core.Services;

/// <summary>
/// The designer's liked and disliked templates, by id. Mutable and wired to
/// no storage or settings type; the host loads, stores and persists it.
/// </summary>
public sealed class TemplatePreferences
{
    /// <summary>
    /// Ids compare case-insensitively, so "A" and "a" share one opinion.
    /// </summary>
    private readonly HashSet<string> _liked = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _disliked = new(StringComparer.OrdinalIgnoreCase);

    public TemplatePreferences()
    {
    }

    public TemplatePreferences(
        IEnumerable<string> liked, IEnumerable<string> disliked)
    {
        foreach (var id in liked ?? [])
            Set(id, TemplateOpinion.Liked);
        // Dislikes load after likes, so an id present in both lists ends up disliked.
        foreach (var id in disliked ?? [])
            Set(id, TemplateOpinion.Disliked);
    }

    public IReadOnlyCollection<string> Liked => _liked;
    public IReadOnlyCollection<string> Disliked => _disliked;

    /// <summary>
    /// An id in both sets cannot occur through Set, which clears both before adding one.
    /// </summary>
    public TemplateOpinion OpinionOf(string id) =>
        _liked.Contains(id)
            ? TemplateOpinion.Liked
            : _disliked.Contains(id)
                ? TemplateOpinion.Disliked
                : TemplateOpinion.None;

    public bool IsLiked(string id) => _liked.Contains(id);
    public bool IsDisliked(string id) => _disliked.Contains(id);

    /// <summary>
    /// Records an opinion, setting the matching flag and clearing the other;
    /// None leaves neither. True when the opinion actually changed, so the
    /// host knows whether to store.
    /// </summary>
    public bool Set(string id, TemplateOpinion opinion)
    {
        // Blank ids are ignored and report no change.
        if (string.IsNullOrWhiteSpace(id))
            return false;
        var previous = OpinionOf(id);
        _liked.Remove(id);
        _disliked.Remove(id);
        switch (opinion)
        {
            case TemplateOpinion.Liked: _liked.Add(id); break;
            case TemplateOpinion.Disliked: _disliked.Add(id); break;
        }
        // Compares the opinion before and after; setting the same opinion again returns false.
        return previous != opinion;
    }

    /// <summary>Toggles the liked flag; returns the resulting opinion.</summary>
    public TemplateOpinion ToggleLike(string id)
    {
        // Toggling like on a disliked id makes it liked, not none.
        var next = IsLiked(id) ? TemplateOpinion.None : TemplateOpinion.Liked;
        Set(id, next);
        return next;
    }

    /// <summary>Toggles the disliked flag; returns the resulting opinion.</summary>
    public TemplateOpinion ToggleDislike(string id)
    {
        var next = IsDisliked(id) ? TemplateOpinion.None : TemplateOpinion.Disliked;
        Set(id, next);
        return next;
    }

    /// <summary>
    /// Negative when <paramref name="a"/> should be tried first, for each
    /// step of the cascade: order kept, then liked, then the match's own
    /// ranking.
    /// </summary>
    public static int Compare(
        LayoutMatch a, bool aLiked, LayoutMatch b, bool bLiked) =>
        Compare(a, aLiked, true, b, bLiked, true);

    /// <summary>
    /// As <see cref="Compare(LayoutMatch,bool,LayoutMatch,bool)"/>, but after
    /// order kept, a template that suits the page sorts before one that does
    /// not, ahead of liked and the match's own ranking.
    /// </summary>
    public static int Compare(
        LayoutMatch a, bool aLiked, bool aSuitsPage, LayoutMatch b, bool bLiked, bool bSuitsPage)
    {
        // Each bool comparison puts true first: comparing b to a reverses the default
        // false-before-true order.
        var keepsOrder = b.KeepsOrder.CompareTo(a.KeepsOrder);
        if (keepsOrder != 0)
            return keepsOrder;
        var suitsPage = bSuitsPage.CompareTo(aSuitsPage);
        if (suitsPage != 0)
            return suitsPage;
        var liked = bLiked.CompareTo(aLiked);
        if (liked != 0)
            return liked;
        // Full ties fall to LayoutMatcher.Best; its ordering decides only after all three flags
        // agree.
        return LayoutMatcher.Best.Compare(a, b);
    }
}
