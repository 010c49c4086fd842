/*
 * Round-trip tests of ModLoaderJsonSerializerContext's type infos for the Fabric and Quilt loader
 * lists and for LiteLoader version and profile documents. Each case deserializes a compact JSON
 * string, checks one or two properties and serializes the result again. The output must equal the
 * input exactly, so property names, their order and the lack of whitespace all have to survive the
 * round trip.
 */
using System.Text.Json;
using CmlLib.Core.Internals;

namespace JalroZa.Tests;

public class ModLoaderJsonTests
{
    // ─────────────────────────────────────────────────────────────────────────
    // Mod-loader JSON context
    // ─────────────────────────────────────────────────────────────────────────
    [Fact]
    public void Context_ReadsAndWritesLoaderListsAndLiteLoaderDocuments()
    {
        ModLoaderJsonSerializerContext context = ModLoaderJsonSerializerContext.Default;

        // "build" is read into an int and "stable" into a bool, so both are written back unquoted.
        const string fabric = """[{"separator":".","build":16,"maven":"net.fabricmc:fabric-loader:0.16.10","version":"0.16.10","stable":true}]""";
        var fabricLoaders = JsonSerializer.Deserialize(fabric, context.FabricLoaders)!;
        Assert.Equal("0.16.10", fabricLoaders.Single().Version);
        Assert.True(fabricLoaders.Single().Stable);
        // Exact string equality means properties come out in declared order with the
        // JsonPropertyName spelling and no indentation.
        Assert.Equal(fabric, JsonSerializer.Serialize(fabricLoaders, context.FabricLoaders));

        // Here "stable" is false, so the round trip also covers a default bool value that must
        // still be written.
        const string quilt = """[{"separator":".","build":2,"maven":"org.quiltmc:quilt-loader:0.26.4","version":"0.26.4","stable":false}]""";
        var quiltLoaders = JsonSerializer.Deserialize(quilt, context.QuiltLoaders)!;
        Assert.Equal("org.quiltmc:quilt-loader:0.26.4", quiltLoaders.Single().Maven);
        Assert.Equal(quilt, JsonSerializer.Serialize(quiltLoaders, context.QuiltLoaders));

        // Library entries are kept as JsonElement and written back unchanged, so their inner shape
        // is not checked.
        const string version = """{"version":"1.12.2","tweakClass":"com.mumfrey.liteloader.launch.LiteLoaderTweaker","libraries":[{"name":"net.minecraft:launchwrapper:1.12"}]}""";
        var liteLoaderVersion = JsonSerializer.Deserialize(version, context.LiteLoaderVersion)!;
        Assert.Equal("com.mumfrey.liteloader.launch.LiteLoaderTweaker", liteLoaderVersion.TweakClass);
        Assert.Equal(version, JsonSerializer.Serialize(liteLoaderVersion, context.LiteLoaderVersion));

        // minecraftArguments stays one string with its space, not a split list.
        const string profile = """{"id":"LiteLoader1.12.2","inheritsFrom":"1.12.2","mainClass":"net.minecraft.launchwrapper.Launch","minecraftArguments":"--tweakClass com.mumfrey.liteloader.launch.LiteLoaderTweaker","libraries":[{"name":"com.mumfrey:liteloader:1.12.2"}]}""";
        var liteLoaderProfile = JsonSerializer.Deserialize(profile, context.LiteLoaderProfile)!;
        Assert.Equal("1.12.2", liteLoaderProfile.InheritsFrom);
        Assert.Equal(profile, JsonSerializer.Serialize(liteLoaderProfile, context.LiteLoaderProfile));
    }
}
