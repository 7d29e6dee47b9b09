using System.Globalization;
using System.Net.Http;
using ValveKeyValue;

namespace CS2Monitor.Services.Steam.Cs2Gc;

/// <summary>
/// Names and colours CS2 items from the game's item schema, the items_game KeyValues file whose
/// address and version the GC announces. The GC sends no English texts, so names are built from the
/// schema's own item and kit names. The file names only game-file paths for images, so items keep
/// the image URL the web inventory gives them.
/// </summary>
public sealed class Cs2ItemSchema
{
    /// <summary>CS2's rarity colours by rarity value, used until a schema file says otherwise.</summary>
    private static readonly Dictionary<uint, uint> BuiltInRarityColours = new()
    {
        [0] = 0xDED6CC, [1] = 0xB0C3D9, [2] = 0x5E98D9, [3] = 0x4B69FF,
        [4] = 0x8847FF, [5] = 0xD32CE6, [6] = 0xEB4B4B, [7] = 0xE4AE39,
    };

    /// <summary>The definitions the app names on its own: storage units and sealed graffiti.</summary>
    private static readonly Dictionary<uint, string> BuiltInItemNames = new()
    {
        [1201] = "Storage Unit", [1348] = "Sealed Graffiti",
    };

    private readonly Dictionary<uint, uint> _rarityColours = new(BuiltInRarityColours);
    private readonly Dictionary<uint, string> _itemNames = new(BuiltInItemNames);
    private readonly Dictionary<int, string> _paintKits = new();
    private readonly Dictionary<int, string> _stickerKits = new();
    private readonly Dictionary<int, string> _musicKits = new();

    /// <summary>False when the announced file could not be read; the built-in table still answers.</summary>
    public bool Loaded { get; private init; }
    public uint SchemaVersion { get; private init; }

    /// <summary>
    /// Version 0 is the built-in table and needs no download; any other version is read from
    /// <paramref name="itemsGameUrl"/>.
    /// </summary>
    public static async Task<Cs2ItemSchema> LoadAsync(uint schemaVersion, HttpClient? http, CancellationToken ct, string? itemsGameUrl = null)
    {
        if (schemaVersion == 0)
            return new Cs2ItemSchema { Loaded = true };
        if (http != null && !string.IsNullOrEmpty(itemsGameUrl))
        {
            try
            {
                await using var stream = await http.GetStreamAsync(itemsGameUrl, ct);
                var schema = new Cs2ItemSchema { Loaded = true, SchemaVersion = schemaVersion };
                schema.Read(KVSerializer.Create(KVSerializationFormat.KeyValues1Text).Deserialize(stream));
                return schema;
            }
            catch (Exception ex)
            {
                SteamLog.Check($"CS2 item schema {schemaVersion} could not be read: {ex.GetType().Name} {ex.Message}");
            }
        }
        return new Cs2ItemSchema { SchemaVersion = schemaVersion };
    }

    /// <summary>
    /// The owner's own name for the item wins; otherwise the definition's name, with the paint,
    /// sticker, graffiti or music kit after a bar, and the rarity's colour for the border.
    /// </summary>
    public Cs2ResolvedItem Resolve(Cs2EconItemData item)
    {
        var name = _itemNames.TryGetValue(item.DefIndex, out var defName) ? Readable(defName) : $"Item #{item.DefIndex}";
        var kit = Kit(_paintKits, item.PaintIndex) ?? Kit(_stickerKits, item.StickerKitId)
            ?? Kit(_stickerKits, item.GraffitiKitId) ?? Kit(_musicKits, item.MusicId);
        if (kit != null) name += " | " + Readable(kit);
        if (item.StatTrak) name = "StatTrak™ " + name;
        return new Cs2ResolvedItem
        {
            Name = string.IsNullOrWhiteSpace(item.CustomName) ? name : item.CustomName,
            BorderRgb = _rarityColours.GetValueOrDefault(item.Rarity),
        };
    }

    private static string? Kit(Dictionary<int, string> kits, int id) => id > 0 && kits.TryGetValue(id, out var n) ? n : null;

    /// <summary>"weapon_ak47" reads as "Ak47", "cu_ak47_asiimov" as "Cu Ak47 Asiimov".</summary>
    private static string Readable(string name) =>
        Cs2GcClient.Session.TitleCase(name.StartsWith("weapon_", StringComparison.Ordinal) ? name["weapon_".Length..] : name);

    /// <summary>Reads the sections it needs; the file repeats some of them, so every copy is read.</summary>
    private void Read(KVObject root)
    {
        var colours = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in Section(root, "colors"))
            if (Text(c, "hex_color") is { } hex && uint.TryParse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
                colours[c.Name] = rgb;
        foreach (var r in Section(root, "rarities"))
            if (uint.TryParse(Text(r, "value"), out var value) && Text(r, "color") is { } colour && colours.TryGetValue(colour, out var rgb))
                _rarityColours[value] = rgb;
        foreach (var i in Section(root, "items"))
            if (uint.TryParse(i.Name, out var def) && Text(i, "name") is { } n)
                _itemNames[def] = n;
        ReadKits(root, "paint_kits", _paintKits);
        ReadKits(root, "sticker_kits", _stickerKits);
        ReadKits(root, "music_definitions", _musicKits);
    }

    private static void ReadKits(KVObject root, string section, Dictionary<int, string> kits)
    {
        foreach (var k in Section(root, section))
            if (int.TryParse(k.Name, out var id) && Text(k, "name") is { } n)
                kits[id] = n;
    }

    private static IEnumerable<KVObject> Section(KVObject root, string name) =>
        root.Children.Where(c => c.Name == name).SelectMany(c => c.Children);

    private static string? Text(KVObject obj, string key) =>
        obj.Children.FirstOrDefault(c => c.Name == key)?.Value.ToString(CultureInfo.InvariantCulture);
}
