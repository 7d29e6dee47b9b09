using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CS2Monitor.Services;

/// <summary>
/// Map screenshots shipped as pack resources behind match-history maps and the in-game map tag.
/// <c>map</c> is whatever the source reports — "de_mirage", "workshop/3070376344/de_mirage",
/// case-insensitive — and it always resolves to the canonical file. The images decode once and are
/// frozen; every cell binds the shared instance.
/// </summary>
public static class MapArtwork
{
    private const string ResourcePrefix = "/assets/maps/";

    // Normalized map key → artwork file
    private static readonly IReadOnlyDictionary<string, string> FilesByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["mirage"]      = "de_mirage.png",
        ["dust2"]       = "de_dust2.png",
        ["dustii"]      = "de_dust2.png",
        ["inferno"]     = "de_inferno.png",
        ["nuke"]        = "de_nuke.png",
        ["ancient"]     = "de_ancient.png",
        ["anubis"]      = "de_anubis.png",
        ["vertigo"]     = "de_vertigo.png",
        ["train"]       = "de_train.png",
        ["cache"]       = "de_cache.png",
        ["overpass"]    = "de_overpass.png",
        ["cbble"]       = "de_cbble.png",
        ["cobblestone"] = "de_cbble.png",
        ["stronghold"]  = "de_stronghold.png",
        ["office"]      = "cs_office.png",
        ["alpine"]      = "cs_alpine.png",
    };

    /// <summary>
    /// Built once when the class is first touched, so every file decodes a single time; a failed
    /// decode stays cached as null and is never retried.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Images = BuildImages();

    /// <summary>The canonical pack-resource path ("/assets/maps/de_mirage.png") for a
    /// source-reported name, or null when the map has no artwork.</summary>
    public static string? ResourcePathFor(string? map)
    {
        if (string.IsNullOrWhiteSpace(map)) return null;
        var key = Normalize(map);
        // A key absent from FilesByKey yields null rather than a guessed file, so unknown or
        // custom maps show no artwork.
        return key != null && FilesByKey.TryGetValue(key, out var file) ? ResourcePrefix + file : null;
    }

    /// <summary>The shared, frozen artwork for a source-reported map name, or null for unknown
    /// maps and empty input.</summary>
    public static ImageSource? For(string? map)
    {
        var path = ResourcePathFor(map);
        // Images holds every path ResourcePathFor can return, so a miss here only means that
        // decode failed and was stored as null.
        return path != null && Images.TryGetValue(path, out var image) ? image : null;
    }

    // "workshop/3070376344/de_mirage" → "mirage"; "de_dust2" → "dust2"; empty names → null
    private static string? Normalize(string map)
    {
        // Aliases are rewritten before punctuation is stripped, so "Dust II" becomes "dust2" and
        // not "dustii"; the "dustii" key still covers names that arrive already squashed.
        // Only the last path segment names the map, so "workshop/3070376344/" is cut off first.
        var key = new string(map[(map.LastIndexOf('/') + 1)..].Trim().ToLowerInvariant()
            .Replace("dust ii", "dust2").Replace("dust 2", "dust2").Replace("cobblestone", "cbble")
            .Where(char.IsLetterOrDigit).ToArray());
        // The "mgde" prefix is tested first so it is cut whole; otherwise "de" would not match and
        // the key would keep the prefix. The length checks stop a bare "de" or "cs" from becoming
        // empty.
        if (key.StartsWith("mgde", StringComparison.OrdinalIgnoreCase)) key = key[4..];
        else if (key.StartsWith("de", StringComparison.OrdinalIgnoreCase) && key.Length > 2) key = key[2..];
        else if (key.StartsWith("cs", StringComparison.OrdinalIgnoreCase) && key.Length > 2) key = key[2..];
        // Names made only of punctuation or spaces end up empty and map to no artwork.
        return key.Length == 0 ? null : key;
    }

    private static Dictionary<string, ImageSource?> BuildImages()
    {
        var byPath = new Dictionary<string, ImageSource?>(StringComparer.OrdinalIgnoreCase);
        // Aliases share files (dust2 and dustii, cbble and cobblestone), so each file is decoded
        // once and keyed by path.
        foreach (var file in FilesByKey.Values.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            byPath[ResourcePrefix + file] = LoadFrozen(ResourcePrefix + file);
        }
        return byPath;
    }

    // A missing or undecodable pack resource comes back null
    private static ImageSource? LoadFrozen(string path)
    {
        try
        {
            var image = new BitmapImage(new Uri("pack://application:,,," + path, UriKind.Absolute));
            // Freezing makes the bitmap read-only and usable across threads, which is what lets
            // every cell bind one instance.
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }
}
