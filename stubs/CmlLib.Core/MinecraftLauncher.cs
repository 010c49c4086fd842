// Stand-in for CmlLib.Core's MinecraftLauncher: builds the java process of an installed version
// from its version JSON (following inheritsFrom). It downloads nothing.
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using CmlLib.Core.ProcessBuilder;

namespace CmlLib.Core;

public class MinecraftLauncher
{
    private static readonly Regex PlaceholderRegex = new(@"\$\{(\w+)\}", RegexOptions.Compiled);

    private readonly MinecraftLauncherParameters _parameters;

    public MinecraftLauncher(MinecraftLauncherParameters parameters)
    {
        _parameters = parameters;
    }

    public Task<Process> BuildProcessAsync(string versionName, MLaunchOption option, CancellationToken cancellationToken = default) =>
        Task.Run(() => BuildProcess(versionName, option, cancellationToken), cancellationToken);

    private Process BuildProcess(string versionName, MLaunchOption option, CancellationToken cancellationToken)
    {
        // The version first, then the versions it inherits from
        var chain = new List<JsonElement>();
        for (string? id = versionName; id != null; id = Text(chain[chain.Count - 1], "inheritsFrom"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            chain.Add(_parameters.VersionLoader.GetVersionJson(id));
        }

        MinecraftPath path = _parameters.MinecraftPath;
        string mainClass = First(chain, "mainClass")
            ?? throw new InvalidDataException($"Version {versionName} names no mainClass.");
        string jar = First(chain, "jar") ?? Text(chain[chain.Count - 1], "id") ?? versionName;

        // Every library goes on the classpath here, while CmlLib.Core leaves out libraries whose
        // rules exclude the current OS.
        var classPath = chain
            .SelectMany(version => Array(version, "libraries"))
            .Select(library => Path.Combine(path.Library, LibraryPath(library)))
            .Distinct()
            .Append(Path.Combine(path.Versions, jar, jar + ".jar"));

        // arguments.game adds up along the chain (parents first); minecraftArguments is replaced by the child's
        var gameArguments = Enumerable.Reverse(chain)
            .SelectMany(version => version.TryGetProperty("arguments", out JsonElement arguments)
                ? Array(arguments, "game").Where(argument => argument.ValueKind == JsonValueKind.String)
                    .Select(argument => argument.GetString()!)
                : Enumerable.Empty<string>())
            .ToList();
        // Argument objects that carry rules were dropped above, while CmlLib.Core keeps the ones
        // whose rules match.
        if (gameArguments.Count == 0)
            gameArguments.AddRange((First(chain, "minecraftArguments") ?? "").Split([' '], StringSplitOptions.RemoveEmptyEntries));

        var values = new Dictionary<string, string?>
        {
            ["auth_player_name"] = option.Session?.Username,
            ["auth_uuid"] = option.Session?.UUID,
            ["auth_access_token"] = option.Session?.AccessToken,
            ["user_type"] = option.Session?.UserType,
            ["version_name"] = versionName,
            ["version_type"] = option.VersionType ?? First(chain, "type"),
            ["game_directory"] = path.BasePath,
            ["assets_root"] = path.Assets,
            ["assets_index_name"] = First(chain, "assets"),
        };

        // Only -Xmx, the classpath and the main class come before the game arguments, while
        // CmlLib.Core also adds the version's arguments.jvm and the natives path.
        var arguments = new List<string> { $"-Xmx{option.MaximumRamMb}m", "-cp", string.Join(Path.PathSeparator.ToString(), classPath), mainClass };
        arguments.AddRange(gameArguments.Select(argument => PlaceholderRegex.Replace(argument,
            match => values.TryGetValue(match.Groups[1].Value, out string? value) && value != null ? value : match.Value)));
        if (!string.IsNullOrEmpty(option.ServerIp))
            arguments.AddRange(["--server", option.ServerIp!, "--port", option.ServerPort.ToString()]);

        // The stub always runs java from PATH, while CmlLib.Core resolves a Java runtime for the
        // version unless it is given a path.
        return new Process
        {
            StartInfo = new ProcessStartInfo("java", string.Join(" ", arguments.Select(Quote)))
            {
                UseShellExecute = false,
                WorkingDirectory = path.BasePath
            }
        };
    }

    // A library's jar under libraries/: its downloads.artifact.path, else the path its maven name gives
    private static string LibraryPath(JsonElement library)
    {
        if (library.TryGetProperty("downloads", out JsonElement downloads) &&
            downloads.TryGetProperty("artifact", out JsonElement artifact) &&
            Text(artifact, "path") is string artifactPath)
            return artifactPath;

        // group:artifact:version[:classifier]
        string[] parts = (Text(library, "name") ?? throw new InvalidDataException("A library has no name.")).Split(':');
        if (parts.Length < 3) throw new InvalidDataException($"Invalid library name: {string.Join(":", parts)}");
        string file = string.Join("-", parts.Skip(1)) + ".jar";
        return Path.Combine(parts[0].Replace('.', Path.DirectorySeparatorChar), parts[1], parts[2], file);
    }

    private static string? First(List<JsonElement> chain, string name) =>
        chain.Select(version => Text(version, name)).FirstOrDefault(value => value != null);

    private static string? Text(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static IEnumerable<JsonElement> Array(JsonElement element, string name) =>
        element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray()
            : Enumerable.Empty<JsonElement>();

    private static string Quote(string argument) =>
        argument.Length > 0 && !argument.Any(c => char.IsWhiteSpace(c) || c == '"')
            ? argument
            : "\"" + argument.Replace("\"", "\\\"") + "\"";
}
