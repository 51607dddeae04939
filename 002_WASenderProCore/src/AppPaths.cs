/*
 * Resolves paths against the application's base directory, and names the data folder, its config
 * and license files, and its session subfolder.
 */
namespace WASenderPro.Core;

public static class AppPaths
{
    /// <summary>Carpeta base de la app.</summary>
    public static string BaseDirectory { get; } = System.AppContext.BaseDirectory;

    public static string Resolve(string relativeOrAbsolute)
    {
        // A rooted path is returned unchanged. A relative one is combined with the base directory
        // and normalized, so "data" becomes the full path of a folder beside the app.
        if (System.IO.Path.IsPathRooted(relativeOrAbsolute)) return relativeOrAbsolute;
        return System.IO.Path.GetFullPath(System.IO.Path.Combine(BaseDirectory, relativeOrAbsolute));
    }

    public static string DataFolder => Resolve("data");
    public static string ConfigFile => System.IO.Path.Combine(DataFolder, "config.json");
    public static string LicenseFile => System.IO.Path.Combine(DataFolder, "license.json");
    public static string SessionFolder => System.IO.Path.Combine(DataFolder, "wasession");

    public static void EnsureDataFolder()
    {
        System.IO.Directory.CreateDirectory(DataFolder);
        System.IO.Directory.CreateDirectory(SessionFolder);
    }
}
