/*
 * Request body carrying a ticket's new status, which may be null.
 */
namespace CS2Monitor.Contracts.Dtos;

public sealed record SetTicketStatusRequest(string? Status);
