/*
 * One row of the history table.
 */
namespace JalviNex.Models;

/// <summary>
/// The properties are init-only, so an entry is filled once when it is built and cannot be changed
/// through them afterwards.
/// </summary>
public sealed class HistoryEntry
{
    public long Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public BrowserEngineKind Engine { get; init; }
    public DateTime VisitedAt { get; init; }
}
