using System.IO;

namespace CS2Monitor.Services;

/// <summary>
/// Identifies this install to the licensing server, which counts seats and routes kicks by it. It is
/// a random GUID kept under LocalApplicationData, so it stays the same across restarts without
/// sending any hardware data.
/// </summary>
public static class DeviceIdentity
{
    private static readonly Lazy<string> Id = new(LoadOrCreate);

    /// <summary>Read once per process, because every licence request sends it.</summary>
    public static string GetDeviceId() => Id.Value;

    private static string LoadOrCreate()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CS2Monitor", "device-id.txt");
        try
        {
            if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var stored))
                return stored.ToString("N");
            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, id);
            return id;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unwritable profile still gets an id for this session; the next start tries to keep one again.
            return Guid.NewGuid().ToString("N");
        }
    }
}
