/*
 * Immutable records carry option sets into operations and their results back out. Most hold plain
 * values with defaults. SendResult derives its tallies from its list of outcomes rather than
 * storing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WASenderPro.Core;

public sealed record ConnectOpts(
    string UserDataDir,
    int CdpPort = 0,
    Action<ConnState>? OnStateChange = null,
    Action<byte[]>? OnQrCode = null
);

public sealed record ImportOpts(
    string? CountryCodePrefix = null
);

/// <summary>
/// Callers who pass no values get a 5-second delay, 3 retries with a 10-second backoff, and no
/// pause gate.
/// </summary>
public sealed record SendOpts(
    int DelaySeconds = 5,
    int MaxRetries = 3,
    int RetryBackoffSeconds = 10,
    PauseGate? Pause = null
);

public sealed record ImportResult(
    int TotalRead,
    int CleanCount,
    int DuplicateCount,
    IReadOnlyList<Contact> CleanNumbers,
    IReadOnlyList<string> Warnings
);

public sealed record SendResult(
    IReadOnlyList<SendOutcome> Outcomes
)
{
    /// <summary>
    /// Each count re-enumerates Outcomes on every read, so cache the value when it is read
    /// repeatedly in a loop.
    /// </summary>
    public int SentCount => Outcomes.Count(o => o.Status == MessageStatus.Sent);
    public int FailedCount => Outcomes.Count(o => o.Status == MessageStatus.Failed);
    public int SkippedCount => Outcomes.Count(o => o.Status == MessageStatus.Skipped);
}

public sealed record GroupResult(
    bool Success,
    string? GroupName = null,
    int MembersAdded = 0,
    int MembersFailed = 0,
    string? Error = null
);

public sealed record ExportResult(
    bool Success,
    string OutputPath,
    int RowsWritten,
    string? Error = null
);
