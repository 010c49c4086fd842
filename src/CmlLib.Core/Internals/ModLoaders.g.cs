namespace CmlLib.Core.Internals {
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(GenerationMode=global::System.Text.Json.Serialization.JsonSourceGenerationMode.Metadata)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CmlLib.Core.ModLoaders.FabricMC.FabricLoader))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::CmlLib.Core.ModLoaders.FabricMC.FabricLoader>), TypeInfoPropertyName="FabricLoaders")]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CmlLib.Core.ModLoaders.QuiltMC.QuiltLoader))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.IReadOnlyCollection<global::CmlLib.Core.ModLoaders.QuiltMC.QuiltLoader>), TypeInfoPropertyName="QuiltLoaders")]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CmlLib.Core.ModLoaders.LiteLoader.LiteLoaderVersion))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::CmlLib.Core.ModLoaders.LiteLoader.LiteLoaderProfile))]
    internal partial class ModLoaderJsonSerializerContext : global::System.Text.Json.Serialization.JsonSerializerContext {
    }
}
