/*
 * Returns a per-user identifier stored in a text file under application data, creating and saving
 * a new GUID when the file is missing or blank.
 */
namespace MELVARIO.Desktop.Services;

public static class LocalDeviceIdentity
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MELVARIO", "device-id.txt");

    public static Task<string> GetOrCreateAsync() => GetOrCreateAsync(FilePath);

    public static async Task<string> GetOrCreateAsync(string filePath)
    {
        if (File.Exists(filePath))
        {
            var existing = (await File.ReadAllTextAsync(filePath)).Trim();
            // Whitespace-only content counts as blank and is overwritten below.
            if (!string.IsNullOrEmpty(existing)) return existing;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        var id = Guid.NewGuid().ToString();
        await File.WriteAllTextAsync(filePath, id);
        return id;
    }
}
