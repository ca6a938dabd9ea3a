/*
 * Loads and saves the whole settings object in one piece: either as indented JSON at a file path
 * or, for an in-memory store, by holding the object itself. Load does not throw for a missing,
 * locked or malformed file; it returns fresh defaults, and the next Save replaces the bad file.
 */
using System.IO;
using System.Text.Json;

namespace Sluice.Core.Settings;

/// <summary>
/// Reads and writes <see cref="SluiceSettings"/> as readable JSON under LocalAppData\Sluice, per user.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public SettingsStore(string path) => FilePath = path;

    /// <summary>A store that keeps settings in memory.</summary>
    public static SettingsStore InMemory(SluiceSettings settings) => new(string.Empty) { _memory = settings };

    private SluiceSettings? _memory;

    public string FilePath { get; }
    public bool IsInMemory => _memory is not null;

    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Sluice", "settings.json");

    public SluiceSettings Load()
    {
        if (_memory is not null) return _memory;
        try
        {
            // A file holding the JSON literal null deserialises to null and also yields defaults.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<SluiceSettings>(File.ReadAllText(FilePath), Json) ?? new SluiceSettings();
        }
        catch (Exception) { /* corrupt or locked file: fall back to defaults */ }
        return new SluiceSettings();
    }

    public void Save(SluiceSettings settings)
    {
        // In memory, Save swaps the held object and Load then hands back that same instance.
        if (_memory is not null) { _memory = settings; return; }
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Writing to a .tmp file and then moving it over the real one means a failed write leaves
        // the previous settings file intact.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json));
        File.Move(tmp, FilePath, overwrite: true);
    }
}
