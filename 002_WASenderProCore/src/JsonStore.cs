using System.Text.Json;

namespace WASenderPro.Core;

/// <summary>A value of T kept as indented JSON in one file of the data folder.</summary>
public abstract class JsonStore<T> where T : new()
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    private readonly string _fileName;

    protected JsonStore(string fileName) => _fileName = fileName;

    private string FilePath => Path.Combine(AppPaths.DataFolder, _fileName);

    /// <summary>A missing or broken file, or a JSON null, yields a new T.</summary>
    public T Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(FilePath)) ?? new T();
        }
        catch { /* broken file → empty value */ }
        return new T();
    }

    public void Save(T value)
    {
        AppPaths.EnsureDataFolder();
        File.WriteAllText(FilePath, JsonSerializer.Serialize(value, JsonOpts));
    }
}
