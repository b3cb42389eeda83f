/*
 * Dispatches the command line to one of four modes and returns a process exit code. The `workspace
 * scan`, `bridge --stdio` and `run`/`debug` subcommands are tried first, in that order, and each
 * hands the remaining tokens to ParseFlags. When none match, the interactive path loads the
 * workspace and devtool.json, offering to generate the config if it is absent. It then runs the
 * terminal App in a loop that can reload a different project between runs. Any exception escaping
 * Main is reported and mapped to exit code 1, with an automatic migration offered for legacy
 * targets-only configs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Sdt.Config;
using Sdt.Core;
using Sdt.Bridge;
using Sdt.Tui;
using Spectre.Console;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        try
        {
            // Element 0 of Environment.GetCommandLineArgs is the program itself, hence Skip(1);
            // the `args` parameter is not read, so every parser below works on this array instead.
            var cliArgs = Environment.GetCommandLineArgs().Skip(1).ToArray();

            // Each parser keys on the first token, so a line such as `workspace scan` can never
            // also be taken as headless; `workspace` alone matches nothing here and falls through
            // to the interactive path.
            if (TryParseWorkspaceCommand(cliArgs, out var workspaceCmd))
            {
                return ExecuteWorkspaceCommand(cliArgs, workspaceCmd);
            }

            if (TryParseBridgeCommand(cliArgs, out var bridgeCmd))
            {
                return await ExecuteBridgeCommandAsync(cliArgs, bridgeCmd);
            }

            if (TryParseHeadlessCommand(cliArgs, out var headlessCmd))
            {
                return await ExecuteHeadlessCommandAsync(cliArgs, headlessCmd);
            }

            // The workspace is optional: when none is found, the App simply receives null for both
            // the workspace and its root.
            var loadedWorkspace = WorkspaceLoader.FindAndLoad();
            var loaded = ConfigLoader.FindAndLoad();
            // Unlike the subcommands, `init` or `--init` is honoured at any position; after
            // writing, the config is reloaded from the scanned root rather than the current
            // directory.
            if (cliArgs.Any(a => string.Equals(a, "init", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "--init", StringComparison.OrdinalIgnoreCase)))
            {
                var scan = ConfigBootstrapper.Scan(Directory.GetCurrentDirectory());
                var cfg = ConfigBootstrapper.BuildDefaultConfig(scan);
                var initPath = ConfigBootstrapper.WriteDefaultConfig(scan.ProjectRoot, cfg, false);
                AnsiConsole.MarkupLine(Theme.Ok("Initialized config at " + initPath));
                loaded = ConfigLoader.FindAndLoad(scan.ProjectRoot);
            }

            // Declining either confirmation returns 1 without writing anything.
            if (loaded == null)
            {
                AnsiConsole.MarkupLine("[bold #ff4040]SDT:[/] [#ffb300]No devtool.json found[/] in current directory or any parent.");
                var create = AnsiConsole.Confirm("[#ffb300]Generate a default devtool.json for this project now?[/]", true);
                if (!create)
                {
                    AnsiConsole.MarkupLine(Theme.Faint("Create a devtool.json in your project root to get started."));
                    return 1;
                }

                var scan = ConfigBootstrapper.Scan(Directory.GetCurrentDirectory());
                AnsiConsole.MarkupLine(Theme.Faint("Detected project root: " + scan.ProjectRoot));
                if (scan.ToolFamilies.Count > 0)
                {
                    AnsiConsole.MarkupLine(Theme.Faint("Detected tool families: " + string.Join(", ", scan.ToolFamilies)));
                }

                var cfg = ConfigBootstrapper.BuildDefaultConfig(scan);
                // The JSON is escaped because Spectre markup would otherwise read its square
                // brackets as style tags.
                AnsiConsole.Write(new Panel(Markup.Escape(ConfigBootstrapper.ToJson(cfg)))
                    .Header("Generated devtool.json preview")
                    .BorderStyle(Theme.DimStyle));

                if (!AnsiConsole.Confirm($"[#ffb300]Write generated devtool.json to {scan.ProjectRoot}?[/]", true))
                {
                    return 1;
                }

                var writtenPath = ConfigBootstrapper.WriteDefaultConfig(scan.ProjectRoot, cfg, false);
                AnsiConsole.MarkupLine(Theme.Ok("Created " + writtenPath));
                // Reloading proves the written file can be found and parsed; if it still cannot be
                // found, the process exits with 1.
                loaded = ConfigLoader.FindAndLoad(scan.ProjectRoot);
                if (loaded == null)
                {
                    AnsiConsole.MarkupLine(Theme.Fail("Generated config could not be reloaded."));
                    return 1;
                }
            }

            var currentLoaded = loaded;
            var workspace = loadedWorkspace?.Workspace;
            var workspaceRoot = loadedWorkspace?.WorkspaceRoot;
            string? pendingWorkflowId = null;

            // Each pass builds a fresh App for the current project; only Quit leaves the loop, and
            // any other exit reason rebuilds the App with the same config.
            while (true)
            {
                var app = new App(currentLoaded.Config, currentLoaded.ProjectRoot, currentLoaded.Warnings, workspace, workspaceRoot, pendingWorkflowId);
                // The pending workflow is handed to exactly one App, the first one after a switch,
                // and then cleared so later rebuilds do not start it again.
                pendingWorkflowId = null;
                var result = await app.RunAsync();
                if (result.Reason == AppExitReason.Quit) break;
                if (result.Reason == AppExitReason.SwitchProject)
                {
                    if (result.NewProjectRoot != null)
                    {
                        LoadedProjectConfig? newLoaded;
                        // A load failure or a missing config keeps the current project: `continue`
                        // rebuilds the App with the unchanged config and no pending workflow.
                        try { newLoaded = ConfigLoader.FindAndLoad(result.NewProjectRoot); }
                        catch (Exception ex)
                        {
                            AnsiConsole.MarkupLine(Theme.Fail(ex.Message));
                            AnsiConsole.MarkupLine(Theme.Faint("Press any key to stay on current project..."));
                            Console.ReadKey(true);
                            continue;
                        }
                        if (newLoaded == null)
                        {
                            AnsiConsole.MarkupLine(Theme.Fail("No devtool.json found at: " + result.NewProjectRoot));
                            AnsiConsole.MarkupLine(Theme.Faint("Press any key to stay on current project..."));
                            Console.ReadKey(true);
                            continue;
                        }
                        currentLoaded = newLoaded;
                        // The workflow requested alongside the switch is passed to the next App,
                        // which runs it in the newly loaded project.
                        pendingWorkflowId = result.RunWorkflowId;
                    }
                }
            }

            return 0;
        }
        catch (Exception ex)
        {
            var message = ex.Message;
            // The legacy case is recognised only by exception type plus a message substring, so
            // rewording that message elsewhere would silently disable the migration offer.
            var isLegacyTargetError = ex is InvalidOperationException
                                      && message.Contains("Legacy targets-only config detected", StringComparison.OrdinalIgnoreCase);

            AnsiConsole.MarkupLine(Theme.Fail("Fatal: " + message));

            if (isLegacyTargetError)
            {
                // The config path is searched again because the loaded result is out of scope in
                // this handler; migration is offered only when a path exists and the user
                // confirms.
                var cfgPath = ConfigLoader.FindConfigPath();
                if (!string.IsNullOrWhiteSpace(cfgPath) &&
                    AnsiConsole.Confirm("[#ffb300]Apply automatic migration now (creates backup + converts targets -> workflows)?[/]", true))
                {
                    var migration = ConfigLoader.ApplyLegacyTargetMigration(cfgPath, createBackup: true);
                    if (migration.Success)
                    {
                        AnsiConsole.MarkupLine(Theme.Ok("Migration applied successfully."));
                        if (!string.IsNullOrWhiteSpace(migration.BackupPath))
                        {
                            AnsiConsole.MarkupLine(Theme.Faint("Backup: " + migration.BackupPath));
                        }
                        // Even a successful migration ends with exit code 1; the user must start
                        // the tool again to load the converted file.
                        AnsiConsole.MarkupLine(Theme.Faint("Run sdt.exe again in strict mode."));
                    }
                    else
                    {
                        AnsiConsole.MarkupLine(Theme.Fail("Migration failed: " + migration.Message));
                    }
                }
            }

            // The full exception trace is shown only for non-legacy errors, keeping the migration
            // prompt uncluttered.
            if (!isLegacyTargetError)
            {
                AnsiConsole.WriteException(ex, Spectre.Console.ExceptionFormats.ShortenEverything);
            }
            return 1;
        }
    }

    /// <summary>
    /// Only the first token decides, case-insensitively; everything after it is parsed later as
    /// flags and a positional id.
    /// </summary>
    internal static bool TryParseHeadlessCommand(IReadOnlyList<string> cliArgs, out string kind)
    {
        kind = string.Empty;
        if (cliArgs.Count == 0)
            return false;

        if (string.Equals(cliArgs[0], "run", StringComparison.OrdinalIgnoreCase))
        {
            kind = "run";
            return true;
        }

        if (string.Equals(cliArgs[0], "debug", StringComparison.OrdinalIgnoreCase))
        {
            kind = "debug";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Requires at least two tokens, exactly `workspace scan`; any other second word yields false.
    /// </summary>
    internal static bool TryParseWorkspaceCommand(IReadOnlyList<string> cliArgs, out string command)
    {
        command = string.Empty;
        if (cliArgs.Count < 2)
            return false;

        if (!string.Equals(cliArgs[0], "workspace", StringComparison.OrdinalIgnoreCase))
            return false;

        if (string.Equals(cliArgs[1], "scan", StringComparison.OrdinalIgnoreCase))
        {
            command = "scan";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Requires exactly `bridge --stdio` as the first two tokens.
    /// </summary>
    internal static bool TryParseBridgeCommand(IReadOnlyList<string> cliArgs, out string command)
    {
        command = string.Empty;
        if (cliArgs.Count < 2)
            return false;

        if (!string.Equals(cliArgs[0], "bridge", StringComparison.OrdinalIgnoreCase))
            return false;

        if (string.Equals(cliArgs[1], "--stdio", StringComparison.OrdinalIgnoreCase))
        {
            command = "stdio";
            return true;
        }

        return false;
    }

    internal static async Task<int> ExecuteBridgeCommandAsync(IReadOnlyList<string> cliArgs, string command)
    {
        if (!string.Equals(command, "stdio", StringComparison.OrdinalIgnoreCase))
        {
            return ExitCodeMapper.FromResult(false, ExecutionStopReason.UnknownFatal);
        }

        // Flags start after the two command tokens; a missing or blank --project-root falls back
        // to the current directory.
        var options = ParseFlags(cliArgs.Skip(2).ToArray(), out _);
        var projectRoot = options.TryGetValue("--project-root", out var root) && !string.IsNullOrWhiteSpace(root)
            ? root
            : Directory.GetCurrentDirectory();

        var server = new BridgeStdioServer(projectRoot);
        return await server.RunAsync();
    }

    internal static int ExecuteWorkspaceCommand(IReadOnlyList<string> cliArgs, string command)
    {
        if (!string.Equals(command, "scan", StringComparison.OrdinalIgnoreCase))
        {
            return ExitCodeMapper.FromResult(false, ExecutionStopReason.UnknownFatal);
        }

        var options = ParseFlags(cliArgs.Skip(2).ToArray(), out _);
        var projectRoot = options.TryGetValue("--project-root", out var root) && !string.IsNullOrWhiteSpace(root)
            ? root
            : Directory.GetCurrentDirectory();

        // --json is a presence flag; any value that ParseFlags attached to it is ignored.
        var jsonOutput = options.ContainsKey("--json");
        var loadedWorkspace = WorkspaceLoader.FindAndLoad(projectRoot);
        if (loadedWorkspace == null)
        {
            // The failure is written as JSON whether or not --json was given.
            Console.WriteLine(JsonSerializer.Serialize(new { success = false, message = "No workspace could be discovered." }));
            return ExitCodeMapper.FromResult(false, ExecutionStopReason.UnknownFatal);
        }

        var loadedProject = ConfigLoader.FindAndLoad(projectRoot);
        // The project root of a found devtool.json is preferred over the raw argument, which may
        // point below that root.
        var result = WorkspaceLoader.ScanInventory(loadedWorkspace.Value.WorkspaceRoot, loadedProject?.ProjectRoot ?? projectRoot, loadedWorkspace.Value.Workspace);
        if (jsonOutput)
        {
            // The result is emitted as indented camelCase JSON, with enums written as their names
            // instead of numbers.
            Console.WriteLine(JsonSerializer.Serialize(result, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true
            }.WithEnumStrings()));
        }
        else
        {
            Console.WriteLine("Workspace root: " + result.WorkspaceRoot);
            Console.WriteLine($"Known projects: {result.KnownProjects.Count}");
            Console.WriteLine($"Candidates: {result.Candidates.Count}");
            foreach (var candidate in result.Candidates)
            {
                Console.WriteLine($"  - {candidate.DisplayName} [{candidate.PrimaryKind}] {candidate.RootPath}");
            }
        }

        return 0;
    }

    internal static async Task<int> ExecuteHeadlessCommandAsync(IReadOnlyList<string> cliArgs, string kind)
    {
        // Flags begin after the run/debug token; the first positional is the workflow or profile
        // id, and any extra positionals are ignored.
        var options = ParseFlags(cliArgs.Skip(1).ToArray(), out var positional);
        var jsonOutput = options.ContainsKey("--json");
        var projectRoot = options.TryGetValue("--project-root", out var root) ? root : Directory.GetCurrentDirectory();
        var envProfileId = options.TryGetValue("--env-profile", out var env) ? env : null;
        // Non-interactive mode is on when either the flag is present or RuntimePolicy reports it.
        var nonInteractive = options.ContainsKey("--non-interactive") || RuntimePolicy.IsNonInteractive();

        var loaded = ConfigLoader.FindAndLoad(projectRoot);
        if (loaded == null)
        {
            // Errors before execution are always printed as JSON, regardless of --json.
            Console.WriteLine("{\"success\":false,\"message\":\"No devtool.json found for headless command.\"}");
            return ExitCodeMapper.FromResult(false, ExecutionStopReason.UnknownFatal);
        }

        var headless = new HeadlessExecutionService();
        if (kind == "run")
        {
            if (positional.Count == 0)
            {
                Console.WriteLine("{\"success\":false,\"message\":\"Missing workflow id. Usage: sdt run <workflowId> [--json] [--project-root <path>] [--env-profile <id>] [--non-interactive]\"}");
                return ExitCodeMapper.FromResult(false, ExecutionStopReason.UnknownFatal);
            }

            var request = new HeadlessRunRequest(positional[0], loaded.ProjectRoot, envProfileId, nonInteractive, jsonOutput);
            return await headless.RunWorkflowAsync(loaded, request);
        }

        // Every kind other than "run" reaches this debug branch; TryParseHeadlessCommand only
        // produces "run" or "debug".
        if (positional.Count == 0)
        {
            Console.WriteLine("{\"success\":false,\"message\":\"Missing debug profile id. Usage: sdt debug <profileId> [--json] [--project-root <path>] [--env-profile <id>] [--non-interactive]\"}");
            return ExitCodeMapper.FromResult(false, ExecutionStopReason.UnknownFatal);
        }

        var debugRequest = new HeadlessDebugRequest(positional[0], loaded.ProjectRoot, envProfileId, nonInteractive, jsonOutput);
        return await headless.RunDebugAsync(loaded, debugRequest);
    }

    /// <summary>
    /// Tokens starting with "-" are flags and the rest are positionals. A flag takes the next token
    /// as its value only if that token does not itself start with "-"; otherwise it maps to null.
    /// Keys ignore case, and a repeated flag keeps its last value. Example:
    /// ["wf1","--json","--project-root","C:\\p"] gives positional [wf1] and flags {--json: null,
    /// --project-root: "C:\\p"}. By the same rule, ["--json","wf1"] gives --json the value "wf1"
    /// and leaves no positional.
    /// </summary>
    internal static Dictionary<string, string?> ParseFlags(string[] args, out List<string> positional)
    {
        var flags = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        positional = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            var token = args[i];
            if (!token.StartsWith("-", StringComparison.Ordinal))
            {
                positional.Add(token);
                continue;
            }

            if (i + 1 < args.Length && !args[i + 1].StartsWith("-", StringComparison.Ordinal))
            {
                flags[token] = args[i + 1];
                i++;
            }
            else
            {
                flags[token] = null;
            }
        }

        return flags;
    }
}

internal static class JsonOptionsExtensions
{
    /// <summary>
    /// Adds the string enum converter to the given instance and returns that same instance, so it
    /// can be chained onto an object initializer.
    /// </summary>
    public static JsonSerializerOptions WithEnumStrings(this JsonSerializerOptions options)
    {
        options.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
        return options;
    }
}
