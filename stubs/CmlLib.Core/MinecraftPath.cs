// Stand-in for CmlLib.Core's MinecraftPath: the game folder and the folders inside it.
namespace CmlLib.Core;

public class MinecraftPath
{
    public MinecraftPath(string basePath)
    {
        BasePath = Path.GetFullPath(basePath);
    }

    public string BasePath { get; }
    public string Versions => Path.Combine(BasePath, "versions");
    public string Library => Path.Combine(BasePath, "libraries");
    public string Assets => Path.Combine(BasePath, "assets");

    public void CreateDirs()
    {
        Directory.CreateDirectory(Versions);
        Directory.CreateDirectory(Library);
        Directory.CreateDirectory(Assets);
    }
}
