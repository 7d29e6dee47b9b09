/*
 * Wraps the body text of a ticket reply in an immutable record.
 */
using CS2Monitor.Contracts.Models;

namespace CS2Monitor.Contracts.Dtos;

public sealed record TicketReplyRequest(string Body);
