namespace WASenderPro.Core;

/// <summary>Lifecycle of a single outbound message card.</summary>
public enum MessageStatus { Pending, Sent, Failed, Skipped }
