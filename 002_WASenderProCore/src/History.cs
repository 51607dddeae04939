using System.Text.Json.Serialization;

namespace WASenderPro.Core;

public sealed record BatchRecord(
    DateTime FinishedAt,
    int      Total,
    int      Sent,
    int      Failed,
    int      Skipped,
    int      OptedOut,
    string?  Note = null);

public sealed class HistoryFile : List<BatchRecord> { }

public sealed class HistoryStore : JsonStore<HistoryFile>
{
    public HistoryStore() : base("history.json") { }

    /// <summary>Most recent N records, newest first. N=50 by default;
    /// the file is trimmed to 500 on each Append.</summary>
    public List<BatchRecord> Recent(int count = 50)
        => Load().OrderByDescending(b => b.FinishedAt).Take(count).ToList();

    public void Append(BatchRecord record)
    {
        var all = Load();
        all.Add(record);
        // Keep the file small — most-recent 500 is more than enough
        // for any realistic "history list".
        if (all.Count > 500)
        {
            var trimmed = new HistoryFile();
            // Keeps the 500 latest by FinishedAt, not the last appended; a record with an older
            // timestamp can be dropped immediately.
            trimmed.AddRange(all.OrderByDescending(b => b.FinishedAt).Take(500));
            all = trimmed;
        }
        Save(all);
    }

    /// <summary>
    /// Writes an empty list rather than removing the file.
    /// </summary>
    public void Clear() => Save(new HistoryFile());
}
