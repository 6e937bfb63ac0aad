namespace BelsaLor;

// What was fetched last, and when. A file from an earlier build decodes with these defaults,
// so an existing install needs no migration.
public sealed class SyncState
{
    /// <summary>
    /// A file without these fields decodes to a default timestamp, an empty hash and no events.
    /// </summary>
    public DateTime Stamp { get; set; }
    public string FeedHash { get; set; } = "";
    public List<StoredEvent> Events { get; set; } = new();
}
