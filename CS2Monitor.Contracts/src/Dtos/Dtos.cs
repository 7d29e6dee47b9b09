/*
 * Immutable records that carry release versions, support tickets with their replies, and an admin
 * login request; as records, instances with equal field values compare equal.
 */
using System;
using System.Collections.Generic;

namespace CS2Monitor.Contracts.Dtos;

/// <summary>
/// Callers passing only the nine required values get channel "release", status "published", and a
/// zero file size.
/// </summary>
public sealed record VersionDto(

    long Id,

    string Version,

    string MinRequired,

    string DownloadUrl,

    string Sha256,

    string ReleaseNotes,

    bool IsMandatory,

    bool IsCurrent,

    DateTime CreatedAt,

    string Channel = "release",

    string Status = "published",

    string? ReleaseType = null,

    string? Changelog = null,

    string? OptionalMessage = null,

    long FileSizeBytes = 0,

    DateTime? PublishedAt = null);

public sealed record SupportReplyDto(

    long Id,

    long TicketId,

    string Author,

    string Body,

    DateTime CreatedAt);

/// <summary>
/// Replies defaults to null rather than an empty list, so readers must handle both.
/// </summary>
public sealed record SupportTicketDto(

    long Id,

    string Contact,

    string Category,

    string Subject,

    string Message,

    string Status,

    DateTime CreatedAt,

    List<SupportReplyDto>? Replies = null);

public sealed record AdminLoginRequest(string Username, string Password);
