// Stand-in for CmlLib.Core's MLaunchOption: the options a game process is built with.
using CmlLib.Core.Auth;

namespace CmlLib.Core.ProcessBuilder;

public class MLaunchOption
{
    public MSession? Session { get; set; }
    public int MaximumRamMb { get; set; }
    public string? ServerIp { get; set; }
    public int ServerPort { get; set; } = 25565;
    public string? VersionType { get; set; }
}
