/*
 * Loads devtool.workspace.json, found by walking upward, and lists the projects one could switch
 * to. ScanInventory merges the listed projects, resolved against the workspace root, with
 * immediate subfolders that hold a devtool.json or a marker file. It drops the current project and
 * missing folders, and tags each candidate with its first detected kind.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Sdt.Config;

public record ProjectCandidate(string DisplayName, ProjectKind PrimaryKind, string RootPath);

public record WorkspaceInventory(string WorkspaceRoot, IReadOnlyList<string> KnownProjects, IReadOnlyList<ProjectCandidate> Candidates);

public static class WorkspaceLoader
{
    public static (WorkspaceConfig Workspace, string WorkspaceRoot)? FindAndLoad(string? start = null)
    {
        var path = ConfigLoader.FindUpwards(start, "devtool.workspace.json");
        if (path == null) return null;
        // The workspace root is the folder holding the workspace file.
        return (JsonSerializer.Deserialize<WorkspaceConfig>(File.ReadAllText(path), ConfigLoader.Json)!, Path.GetDirectoryName(path)!);
    }

    public static WorkspaceInventory ScanInventory(string workspaceRoot, string projectRoot, WorkspaceConfig workspace)
    {
        var known = workspace.Projects.Select(p => Path.GetFullPath(Path.Combine(workspaceRoot, p))).ToList();
        // The trailing separator is trimmed so the comparison below matches the separator-free
        // paths from GetDirectories.
        var current = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));
        var found = Directory.GetDirectories(workspaceRoot)
            .Where(d => File.Exists(Path.Combine(d, ConfigLoader.FileName)) || ConfigBootstrapper.DetectFamilies(d).Count > 0);
        // Distinct merges a project that is both listed and found by scanning. With no marker
        // file, the kind defaults to Unknown; a listed folder with only devtool.json shows as
        // Unknown.
        var candidates = known.Select(Path.TrimEndingDirectorySeparator).Concat(found).Distinct()
            .Where(d => d != current && Directory.Exists(d))
            .Select(d => new ProjectCandidate(Path.GetFileName(d), ConfigBootstrapper.DetectFamilies(d).FirstOrDefault(), d))
            .ToList();
        return new WorkspaceInventory(workspaceRoot, known, candidates);
    }
}
