/*
 * Holds one in-memory AppSettings that LoadAsync fills from the database and SaveAsync replaces
 * after persisting; each raises Changed afterwards.
 */
using System;
using System.Threading.Tasks;
using CS2Monitor.Data.Models;

namespace CS2Monitor.Services;

/// <summary>Holds the current settings and persists changes through the database service.</summary>
public sealed class SettingsService
{
    private readonly DatabaseService _db;
    public AppSettings Current { get; private set; } = new();
    public event EventHandler? Changed;
    public SettingsService(DatabaseService db) => _db = db;

    public async Task LoadAsync()
    {
        Current = await _db.GetSettingsAsync();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public async Task SaveAsync(AppSettings settings)
    {
        settings.UpdatedAt = DateTime.UtcNow;
        await _db.SaveSettingsAsync(settings);
        // Current is swapped only after the write completes, so a save that throws leaves the
        // previous settings and raises no Changed.
        Current = settings;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
