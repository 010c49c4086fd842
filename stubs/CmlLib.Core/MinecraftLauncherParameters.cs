// Stand-in for CmlLib.Core's MinecraftLauncherParameters: what a MinecraftLauncher works with.
using CmlLib.Core.VersionLoader;

namespace CmlLib.Core;

public class MinecraftLauncherParameters
{
    private MinecraftLauncherParameters(MinecraftPath minecraftPath, LocalJsonVersionLoader versionLoader)
    {
        MinecraftPath = minecraftPath;
        VersionLoader = versionLoader;
    }

    public MinecraftPath MinecraftPath { get; }
    public LocalJsonVersionLoader VersionLoader { get; set; }

    /// <summary>
    /// Only installed versions load; CmlLib.Core's default also fetches Mojang's list.
    /// </summary>
    public static MinecraftLauncherParameters CreateDefault(MinecraftPath minecraftPath) =>
        new(minecraftPath, new LocalJsonVersionLoader(minecraftPath));
}
