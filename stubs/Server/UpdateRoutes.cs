// Part of the server stand-in (see StandInServer.cs): update check and download, served from a
// folder of packages.
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using CS2Monitor.Contracts.Dtos;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace CS2Monitor.Server;

/// <summary>
/// Offers the newest package of the updates folder. A package is a .zip whose file name carries its
/// version (for example CS2Monitor-1.4.0.zip); its SHA-256 is computed from the file on each check.
/// </summary>
internal static partial class UpdateRoutes
{
    public static void Map(WebApplication app, string folder)
    {
        app.MapGet("/api/update/check", (HttpRequest request, string? version, string? channel) =>
        {
            if (!Version.TryParse(version, out var asked)) return Results.BadRequest();
            var newest = Packages(folder).DefaultIfEmpty().MaxBy(p => p.Version);
            channel ??= "release";
            if (newest.File is null || newest.Version <= FourParts(asked))
                return Results.Json(new UpdateManifest(false, version!, version!, "", "", "", "", false, null, channel));

            var sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(newest.File.FullName)));
            var url = $"{request.Scheme}://{request.Host}/api/update/download/{Uri.EscapeDataString(newest.File.Name)}";
            return Results.Json(new UpdateManifest(true, version!, newest.Version.ToString(), "", url, sha, "", false,
                newest.File.Length, channel, ReleaseDate: newest.File.LastWriteTimeUtc.ToString("yyyy-MM-dd")));
        });

        // Only names found in the folder are served, so a request cannot reach another file.
        app.MapGet("/api/update/download/{file}", (string file) =>
            Packages(folder).FirstOrDefault(p => p.File.Name == file).File is { } found
                ? Results.File(found.FullName, "application/zip")
                : Results.NotFound());
    }

    private static IEnumerable<(Version Version, FileInfo File)> Packages(string folder)
    {
        if (!Directory.Exists(folder)) yield break;
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*.zip"))
            if (VersionInName().Match(Path.GetFileNameWithoutExtension(file.Name)) is { Success: true } m)
                yield return (FourParts(Version.Parse(m.Value)), file);
    }

    /// <summary>The app sends four parts; "1.4.0" and "1.4.0.0" must compare equal.</summary>
    private static Version FourParts(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    [GeneratedRegex(@"\d+(\.\d+){1,3}")]
    private static partial Regex VersionInName();
}
