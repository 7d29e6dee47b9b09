/*
 * Immutable records for login and password-change input and the login outcome.
 */
namespace CS2Monitor.Contracts.Dtos;

public sealed record ChangePasswordRequest(string OldPassword, string NewPassword);

public sealed record UserLoginRequest(string Username, string Password);

/// <summary>
/// Token, Expires and Username are nullable; Message is always required.
/// </summary>
public sealed record UserLoginResponse(bool Ok, string? Token, DateTime? Expires, string? Username, string Message);
