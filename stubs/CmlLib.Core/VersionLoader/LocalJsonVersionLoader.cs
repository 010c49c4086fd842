// Stand-in for CmlLib.Core's LocalJsonVersionLoader: reads versions/<name>/<name>.json in the game folder.
using System.Text.Json;

namespace CmlLib.Core.VersionLoader;

public class LocalJsonVersionLoader
{
    private readonly MinecraftPath _minecraftPath;

    public LocalJsonVersionLoader(MinecraftPath minecraftPath)
    {
        _minecraftPath = minecraftPath;
    }

    // Throws FileNotFoundException or DirectoryNotFoundException when the version is not installed.
    public JsonElement GetVersionJson(string name)
    {
        string json = File.ReadAllText(Path.Combine(_minecraftPath.Versions, name, name + ".json"));
        using JsonDocument document = JsonDocument.Parse(json);
        return document.RootElement.Clone();
    }
}
