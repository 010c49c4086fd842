// Stand-in for CmlLib.Core's MSession: the player's session; offline sessions only.
namespace CmlLib.Core.Auth;

public class MSession
{
    public string? Username { get; set; }
    public string? UUID { get; set; }
    public string? AccessToken { get; set; }
    public string? UserType { get; set; }

    public static MSession CreateOfflineSession(string username) => new()
    {
        Username = username,
        UUID = Guid.NewGuid().ToString("N"),
        AccessToken = "access_token",
        UserType = "legacy"
    };
}
