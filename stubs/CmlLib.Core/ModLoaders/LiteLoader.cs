// Stand-ins for CmlLib.Core's LiteLoader types: an artefact of LiteLoader's version list
// and the version profile made from it.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CmlLib.Core.ModLoaders.LiteLoader;

public class LiteLoaderVersion
{
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("tweakClass")] public string? TweakClass { get; set; }
    [JsonPropertyName("libraries")] public IReadOnlyCollection<JsonElement>? Libraries { get; set; }
}

public class LiteLoaderProfile
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("inheritsFrom")] public string? InheritsFrom { get; set; }
    [JsonPropertyName("mainClass")] public string? MainClass { get; set; }
    [JsonPropertyName("minecraftArguments")] public string? MinecraftArguments { get; set; }
    [JsonPropertyName("libraries")] public IReadOnlyCollection<JsonElement>? Libraries { get; set; }
}
