/*
 * Records for feedback reports: a stored report with status and optional reply, and an unsent
 * draft carrying its photos.
 */
using System;
using System.Collections.Generic;

namespace CalleVia.Accounts;

// Avalie e reporte: modelos puros.
public sealed record FeedbackInfo(
    string ReportId,
    string Kind,
    string Text,
    string Status,
    int PhotoCount,
    DateTimeOffset CreatedAt,
    string Reply,
    DateTimeOffset? RepliedAt);

/// <summary>
/// Photo content stays as raw bytes here, while FeedbackInfo keeps only PhotoCount.
/// </summary>
public sealed record FeedbackPhoto(string FileName, byte[] Content);

public sealed record FeedbackDraft(
    string Kind,
    string Text,
    string Context,
    string Log,
    IReadOnlyList<FeedbackPhoto> Photos);
