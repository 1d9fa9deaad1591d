namespace TalbeLor.Services.Art;

/// <summary>The shop's browsing tallies of one visit, kept until they are flushed to the server.</summary>
public sealed class ArtEventLog
{
    private readonly List<ArtEventItem> _items = [];

    public void Add(ArtEventItem item)
    {
        lock (_items) _items.Add(item);
    }

    /// <summary>Sends what was gathered and starts over; a batch lost to the network is not sent again.</summary>
    public Task FlushAsync(ArtApiClient api, string? lang, CancellationToken ct = default)
    {
        List<ArtEventItem> batch;
        lock (_items)
        {
            batch = [.. _items];
            _items.Clear();
        }
        return api.SendEventsAsync(batch, lang, ct);
    }
}
