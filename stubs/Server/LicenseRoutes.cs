// Part of the server stand-in (see StandInServer.cs): the licence and sign-in routes, which refuse
// every request.
using CS2Monitor.Contracts.Dtos;
using CS2Monitor.Contracts.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CS2Monitor.Server;

/// <summary>
/// The licensing server cannot be had here, so each licence, admin and user call gets the contracts'
/// refusal: the licence gate stays closed to every key.
/// </summary>
internal static class LicenseRoutes
{
    internal const string Refusal = "This server accepts no licence key.";
    private const string SignInRefusal = "Sign-in is not available on this server.";

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/license/activate", (ActivateRequest request) =>
            new ActivateResponse(LicenseResultCode.Invalid, request.Key, "", "", null, null, 0, 0, Refusal));
        app.MapPost("/api/license/validate", (ValidateRequest _) =>
            new ValidateResponse(LicenseResultCode.Invalid, "", "", null, null, null, Refusal));
        app.MapPost("/api/license/heartbeat", (HeartbeatRequest _) =>
            new HeartbeatResponse(LicenseResultCode.Invalid, Refusal));
        app.MapPost("/api/admin/login", (AdminLoginRequest _) =>
            Results.Json(new AdminLoginResponse(false, null, null, null, SignInRefusal), statusCode: StatusCodes.Status401Unauthorized));
        app.MapPost("/api/user/login", (UserLoginRequest _) =>
            Results.Json(new UserLoginResponse(false, null, null, null, SignInRefusal), statusCode: StatusCodes.Status401Unauthorized));
        app.MapPost("/api/user/register", (CreateUserRequest _) =>
            Results.Json(new OpResponse(false, SignInRefusal), statusCode: StatusCodes.Status403Forbidden));
    }
}
