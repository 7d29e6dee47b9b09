/*
 * Support submission; contact and category are nullable, subject and message are not.
 */
namespace CS2Monitor.Contracts.Dtos;

public sealed record SubmitSupportRequest(string? Contact, string? Category, string Subject, string Message);
