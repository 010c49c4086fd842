// Stand-in for CmlLib.Core's FabricLoader: one loader entry of the Fabric meta server's loader list.
using System.Text.Json.Serialization;

namespace CmlLib.Core.ModLoaders.FabricMC;

public class FabricLoader
{
    [JsonPropertyName("separator")] public string? Separator { get; set; }
    [JsonPropertyName("build")] public int Build { get; set; }
    [JsonPropertyName("maven")] public string? Maven { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("stable")] public bool Stable { get; set; }
}
