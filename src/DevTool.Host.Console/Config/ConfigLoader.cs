/*
 * Defines the devtool.json model and finds, validates and migrates that file. FindUpwards walks
 * from a start folder up to the filesystem root. FindAndLoad uses it to locate the config, rejects
 * a legacy targets-only file, deserializes the rest and gathers non-fatal warnings.
 * ApplyLegacyTargetMigration rewrites a legacy file into workflows that FindAndLoad then accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sdt.Config;

public class DevToolConfig
{
    public List<WorkflowConfig> Workflows { get; set; } = new();
    public List<DebugProfileConfig> DebugProfiles { get; set; } = new();
    public Dictionary<string, Dictionary<string, string>> EnvProfiles { get; set; } = new();
}

public class WorkflowConfig
{
    public string Id { get; set; } = "";
    public List<string> Steps { get; set; } = new();
}

public class DebugProfileConfig
{
    public string Id { get; set; } = "";
    public string Command { get; set; } = "";
    public string? PreLaunchWorkflow { get; set; }
}

public class WorkspaceConfig
{
    public List<string> Projects { get; set; } = new();
}

public record LoadedProjectConfig(DevToolConfig Config, string ProjectRoot, IReadOnlyList<string> Warnings);

public record MigrationResult(bool Success, string Message, string? BackupPath);

public static class ConfigLoader
{
    public const string FileName = "devtool.json";
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading; the bootstrapper and
    /// workspace loader share these options.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string? FindConfigPath(string? start = null) => FindUpwards(start, FileName);

    internal static string? FindUpwards(string? start, string name)
    {
        // A null start means the current directory; the loop ends once Parent is null at the
        // filesystem root.
        for (var dir = new DirectoryInfo(Path.GetFullPath(start ?? Directory.GetCurrentDirectory())); dir != null; dir = dir.Parent)
        {
            var path = Path.Combine(dir.FullName, name);
            // Path.Exists matches files and directories alike, so a .git folder is found too.
            if (Path.Exists(path)) return path;
        }
        return null;
    }

    public static LoadedProjectConfig? FindAndLoad(string? start = null)
    {
        var path = FindConfigPath(start);
        if (path == null) return null;

        var node = JsonNode.Parse(File.ReadAllText(path))!;
        // Checked before deserializing because DevToolConfig has no targets property, and
        // System.Text.Json ignores unknown properties by default, so the file would otherwise load
        // silently with no workflows.
        if (node["targets"] != null && node["workflows"] == null)
            throw new InvalidOperationException($"Legacy targets-only config detected in {path}.");

        var config = node.Deserialize<DevToolConfig>(Json)!;
        var warnings = new List<string>();
        if (config.Workflows.Count == 0) warnings.Add("No workflows defined.");
        // Warnings do not stop loading; empty workflows and dangling pre-launch names are only
        // reported.
        warnings.AddRange(config.Workflows.Where(w => w.Steps.Count == 0).Select(w => $"Workflow '{w.Id}' has no steps."));
        warnings.AddRange(config.DebugProfiles
            .Where(p => p.PreLaunchWorkflow != null && config.Workflows.All(w => w.Id != p.PreLaunchWorkflow))
            .Select(p => $"Debug profile '{p.Id}' names unknown preLaunchWorkflow '{p.PreLaunchWorkflow}'."));
        // The root is the folder holding the file, which may be an ancestor of start.
        return new LoadedProjectConfig(config, Path.GetDirectoryName(path)!, warnings);
    }

    public static MigrationResult ApplyLegacyTargetMigration(string path, bool createBackup)
    {
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            var workflows = new JsonArray();
            // Each target becomes a one-step workflow, for example "build":"echo built" becomes
            // {"id":"build","steps":["echo built"]}. DeepClone is needed because a JsonNode that
            // still has a parent cannot be added to another array.
            foreach (var (id, command) in root["targets"]!.AsObject())
                workflows.Add(new JsonObject { ["id"] = id, ["steps"] = new JsonArray(command!.DeepClone()) });
            // Other top-level properties such as envProfiles are kept as they are.
            root.Remove("targets");
            root["workflows"] = workflows;

            string? backupPath = null;
            // The backup copy runs after parsing succeeded but before the rewrite, so it holds the
            // original text; an existing .bak is overwritten.
            if (createBackup) File.Copy(path, backupPath = path + ".bak", true);
            File.WriteAllText(path, root.ToJsonString(Json));
            return new MigrationResult(true, "Migrated.", backupPath);
        }
        catch (Exception ex)
        {
            // Unreadable, non-JSON or targets-less files fail before anything is written, so the
            // file stays unchanged.
            return new MigrationResult(false, ex.Message, null);
        }
    }
}
