/*
 * Detects which toolchains a project uses and writes a starter devtool.json for it. Scan picks the
 * root as the folder holding the nearest .git above the start folder, or the start folder itself,
 * then checks marker patterns in that folder only. BuildDefaultConfig turns the detected families
 * into a build workflow and a test workflow. WriteDefaultConfig serializes with the loader's JSON
 * options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Sdt.Config;

public enum ProjectKind { Unknown, Dotnet, Node, Python, Rust, Go, Java }

public record ProjectScan(string ProjectRoot, List<ProjectKind> ToolFamilies);

public static class ConfigBootstrapper
{
    /// <summary>
    /// Table order fixes step order in the generated workflows. Python has no build command, so it
    /// adds only a test step.
    /// </summary>
    private static readonly (ProjectKind Kind, string[] Markers, string? Build, string Test)[] Families =
    {
        (ProjectKind.Dotnet, ["*.sln", "*.slnx", "*.csproj", "*.fsproj"], "dotnet build", "dotnet test"),
        (ProjectKind.Node, ["package.json"], "npm run build --if-present", "npm test"),
        (ProjectKind.Python, ["pyproject.toml", "requirements.txt"], null, "python -m pytest"),
        (ProjectKind.Rust, ["Cargo.toml"], "cargo build", "cargo test"),
        (ProjectKind.Go, ["go.mod"], "go build ./...", "go test ./..."),
        (ProjectKind.Java, ["pom.xml"], "mvn -q compile", "mvn -q test"),
    };

    public static ProjectScan Scan(string start)
    {
        // FindUpwards returns the .git path itself, so its parent directory is the root.
        var git = ConfigLoader.FindUpwards(start, ".git");
        var root = git != null ? Path.GetDirectoryName(git)! : Path.GetFullPath(start);
        return new ProjectScan(root, DetectFamilies(root));
    }

    /// <summary>
    /// EnumerateFiles with a pattern looks only at the top level; a folder holding app.csproj and
    /// package.json yields [Dotnet, Node].
    /// </summary>
    internal static List<ProjectKind> DetectFamilies(string folder) =>
        Families.Where(f => f.Markers.Any(m => Directory.EnumerateFiles(folder, m).Any())).Select(f => f.Kind).ToList();

    public static DevToolConfig BuildDefaultConfig(ProjectScan scan)
    {
        // Filtering the table rather than the scan list keeps table order, so Dotnet steps always
        // precede Node steps.
        var found = Families.Where(f => scan.ToolFamilies.Contains(f.Kind)).ToList();
        return new DevToolConfig
        {
            Workflows =
            {
                new WorkflowConfig { Id = "build", Steps = found.Where(f => f.Build != null).Select(f => f.Build!).ToList() },
                new WorkflowConfig { Id = "test", Steps = found.Select(f => f.Test).ToList() },
            },
        };
    }

    public static string ToJson(DevToolConfig cfg) => JsonSerializer.Serialize(cfg, ConfigLoader.Json);

    public static string WriteDefaultConfig(string root, DevToolConfig cfg, bool overwrite)
    {
        var path = Path.Combine(root, ConfigLoader.FileName);
        // Without overwrite, an existing file is refused and left byte-for-byte unchanged.
        if (!overwrite && File.Exists(path))
            throw new InvalidOperationException($"{path} already exists; it was left unchanged.");
        File.WriteAllText(path, ToJson(cfg));
        return path;
    }
}
