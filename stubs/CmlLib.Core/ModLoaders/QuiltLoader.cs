// Stand-in for CmlLib.Core's QuiltLoader: one loader entry of the Quilt meta server's loader list.
using System.Text.Json.Serialization;

namespace CmlLib.Core.ModLoaders.QuiltMC;

public class QuiltLoader
{
    [JsonPropertyName("separator")] public string? Separator { get; set; }
    [JsonPropertyName("build")] public int Build { get; set; }
    [JsonPropertyName("maven")] public string? Maven { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("stable")] public bool Stable { get; set; }
}
