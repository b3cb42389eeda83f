/*
 * End-to-end tests that build throwaway project folders under the temp directory and exercise
 * config loading, headless commands, init, workspace scanning, the stdio bridge, the menu and
 * legacy migration. Capture swaps the process-wide Console input and output, so those tests share
 * global state. Expected outputs use \n line ends and / separators, and steps such as echo
 * "$APP_MODE" rely on /bin/sh expansion, so the assertions assume a Unix-like host.
 */
using System.Text.Json.Nodes;
using Sdt.Config;
using Sdt.Tui;
using Spectre.Console;
using Spectre.Console.Testing;
using Xunit;

public class SdtTests
{
    /// <summary>
    /// Shared fixture: hello prints APP_MODE from the dev profile, fail has a step after the
    /// failure to show stopping, and empty and orphan produce the two load warnings.
    /// </summary>
    private const string Project = """
        {"workflows":[{"id":"hello","steps":["echo one","echo \"$APP_MODE\""]},{"id":"fail","steps":["exit 3","echo after"]},{"id":"empty","steps":[]}],
         "debugProfiles":[{"id":"app","preLaunchWorkflow":"hello","command":"echo launched"},{"id":"orphan","preLaunchWorkflow":"nope","command":"echo"}],
         "envProfiles":{"dev":{"APP_MODE":"dev"}}}
        """;

    /// <summary>
    /// Creates parent folders for each relative path and returns a fresh temp root.
    /// </summary>
    private static string Folder(params (string Path, string Content)[] files)
    {
        var root = Directory.CreateTempSubdirectory("sdt").FullName;
        foreach (var (path, content) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            File.WriteAllText(Path.Combine(root, path), content);
        }
        return root;
    }

    /// <summary>
    /// Everything written to Console during run is returned; input feeds Console.In.
    /// </summary>
    private static async Task<(int Code, string Output)> Capture(Func<Task<int>> run, string input = "")
    {
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetIn(new StringReader(input));
        return (await run(), output.ToString());
    }

    /// <summary>
    /// Each call gets a fresh project folder appended as --project-root, and args[0] is passed as
    /// the command name.
    /// </summary>
    private static async Task<(int Code, string Output)> Headless(params string[] args) =>
        await Capture(() => Program.ExecuteHeadlessCommandAsync([.. args, "--project-root", Folder(("devtool.json", Project))], args[0]));

    /// <summary>
    /// Renders workflows as "id: step, step; id: ..." for one-string comparisons.
    /// </summary>
    private static string Workflows(string root) =>
        string.Join("; ", ConfigLoader.FindAndLoad(root)!.Config.Workflows.Select(w => w.Id + ": " + string.Join(", ", w.Steps)));

    [Fact]
    public void FindAndLoadFromSubfolderReportsWarnings()
    {
        // src/a.txt only makes the subfolder exist; loading from it must climb up to root.
        var root = Folder(("devtool.json", Project), ("src/a.txt", ""));
        var loaded = ConfigLoader.FindAndLoad(Path.Combine(root, "src"))!;
        Assert.Equal(root, loaded.ProjectRoot);
        Assert.Equal(new[] { "Workflow 'empty' has no steps.", "Debug profile 'orphan' names unknown preLaunchWorkflow 'nope'." }, loaded.Warnings);
    }

    [Fact]
    public async Task HeadlessRunAndDebugStopAtFailingStepAndRefuseUnknownIds()
    {
        var (code, output) = await Headless("run", "hello", "--env-profile", "dev", "--json");
        Assert.Equal(0, code);
        // The last step printing dev proves the env profile reached the shell; in JSON mode this
        // JSON is what stdout holds.
        Assert.Contains(""","exitCode":0,"output":"dev\n"}]}""", output);
        (code, output) = await Headless("debug", "app");
        // Debug echoes each step with "> " before its output, pre-launch steps first.
        Assert.Matches("(?s)^> echo one\n.*> echo launched\nlaunched\n", output);
        (code, output) = await Headless("run", "fail");
        // exit 3 maps to code 1, and echo after is never echoed.
        Assert.Equal((1, "> exit 3\nStep 'exit 3' failed with exit code 3.\n"), (code, output));
        // An unknown workflow and an unknown env profile both map to 2.
        Assert.Equal(2, (await Headless("run", "nope")).Code);
        Assert.Equal(2, (await Headless("run", "hello", "--env-profile", "nope")).Code);
    }

    [Fact]
    public void InitWritesDefaultConfigAtGitRootOnlyOnce()
    {
        // .git/HEAD makes .git a folder at root; scanning from sub must climb to it, and the two
        // markers select Dotnet and Node.
        var root = Folder((".git/HEAD", ""), ("app.csproj", ""), ("package.json", ""), ("sub/a.txt", ""));
        var scan = ConfigBootstrapper.Scan(Path.Combine(root, "sub"));
        var path = ConfigBootstrapper.WriteDefaultConfig(scan.ProjectRoot, ConfigBootstrapper.BuildDefaultConfig(scan), false);
        Assert.Equal("build: dotnet build, npm run build --if-present; test: dotnet test, npm test", Workflows(root));
        var before = File.ReadAllText(path);
        // A second write without overwrite must throw and leave the first file intact.
        Assert.Throws<InvalidOperationException>(() => ConfigBootstrapper.WriteDefaultConfig(root, new DevToolConfig(), false));
        Assert.Equal(before, File.ReadAllText(path));
    }

    [Fact]
    public async Task WorkspaceScanListsOtherProjectsWithTheirKinds()
    {
        // api is listed and current, web qualifies through package.json, and notes has no marker,
        // so only web should be a candidate.
        var ws = Folder(("devtool.workspace.json", """{"projects":["api"]}"""), ("api/devtool.json", "{}"), ("api/a.csproj", ""),
            ("web/package.json", ""), ("notes/a.txt", ""));
        var args = new[] { "workspace", "scan", "--json", "--project-root", Path.Combine(ws, "api") };
        var (_, output) = await Capture(() => Task.FromResult(Program.ExecuteWorkspaceCommand(args, "scan")));
        // knownProjects still lists api even though it is excluded from candidates.
        Assert.Equal($$"""{"workspaceRoot":"{{ws}}","knownProjects":["{{ws}}/api"],"candidates":[{"displayName":"web","primaryKind":"Node","rootPath":"{{ws}}/web"}]}""",
            JsonNode.Parse(output)!.ToJsonString());
    }

    [Fact]
    public async Task BridgeAnswersEachLineUntilShutdown()
    {
        // Six lines: two valid calls, invalid JSON, an unknown method, shutdown, and a line after
        // shutdown that must never be answered.
        var input = """
            {"id":1,"method":"list"}
            {"id":2,"method":"run","params":{"workflowId":"hello","envProfileId":"dev"}}
            not json
            {"id":3,"method":"nope"}
            {"id":4,"method":"shutdown"}
            {"id":5,"method":"list"}
            """;
        var args = new[] { "bridge", "--stdio", "--project-root", Folder(("devtool.json", Project)) };
        var (code, output) = await Capture(() => Program.ExecuteBridgeCommandAsync(args, "stdio"), input);
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Five replies prove the line after shutdown was not processed.
        Assert.Equal((0, 5), (code, lines.Length));
        Assert.StartsWith("""{"id":1,"result":{"workflows":["hello","fail","empty"]""", lines[0]);
        Assert.Contains(""","output":"dev\n"}""", lines[1]);
        // Both the unparsable line and the unknown method get error replies.
        Assert.All(lines[2..4], line => Assert.Contains("\"error\":", line));
        Assert.Equal("""{"id":4,"result":true}""", lines[4]);
    }

    /// <summary>
    /// Keys are queued before the App starts; the trailing "other" answers the workflow text prompt
    /// on the switch path and is left unused otherwise.
    /// </summary>
    private static async Task<(AppResult Result, string Output)> Menu(string root, string? pending, params ConsoleKey[] keys)
    {
        var console = new TestConsole().Interactive();
        foreach (var key in keys) console.Input.PushKey(key);
        console.Input.PushTextWithEnter("other");
        AnsiConsole.Console = console;
        var loaded = ConfigLoader.FindAndLoad(root)!;
        var workspace = WorkspaceLoader.FindAndLoad(root);
        return (await new App(loaded.Config, root, loaded.Warnings, workspace?.Workspace, workspace?.WorkspaceRoot, pending).RunAsync(), console.Output);
    }

    [Fact]
    public async Task MenuRunsWorkflowsThenQuitsOrSwitchesProject()
    {
        var ws = Folder(("devtool.workspace.json", """{"projects":["main","other"]}"""), ("main/devtool.json", Project), ("other/devtool.json", "{}"));
        var main = Path.Combine(ws, "main");
        // Pending fail runs first, Enter picks Run hello (two steps), End moves to Quit, and Enter
        // quits.
        var (result, output) = await Menu(main, "fail", ConsoleKey.Enter, ConsoleKey.End, ConsoleKey.Enter);
        Assert.Equal(AppExitReason.Quit, result.Reason);
        Assert.Contains("Step 'exit 3' failed with exit code 3.", output);
        Assert.Contains("Succeeded: 2 step(s) ran.", output);
        (result, _) = await Menu(main, null, ConsoleKey.End, ConsoleKey.UpArrow, ConsoleKey.Enter, ConsoleKey.Enter);
        Assert.Equal(new AppResult(AppExitReason.SwitchProject, Path.Combine(ws, "other"), "other"), result);
    }

    [Fact]
    public void LegacyTargetsAreRefusedThenMigrated()
    {
        // envProfiles is included to show that properties other than targets survive migration.
        const string legacy = """{"targets":{"build":"echo built","test":"echo tested"},"envProfiles":{"dev":{}}}""";
        var root = Folder(("devtool.json", legacy));
        var path = Path.Combine(root, "devtool.json");
        Assert.Contains("Legacy targets-only config detected", Assert.Throws<InvalidOperationException>(() => ConfigLoader.FindAndLoad(root)).Message);
        var migration = ConfigLoader.ApplyLegacyTargetMigration(path, createBackup: true);
        Assert.Equal(legacy, File.ReadAllText(migration.BackupPath!));
        Assert.Equal("build: echo built; test: echo tested", Workflows(root));
        Assert.Single(ConfigLoader.FindAndLoad(root)!.Config.EnvProfiles);
        // Invalid JSON must fail without touching the file.
        File.WriteAllText(path, "not json");
        Assert.False(ConfigLoader.ApplyLegacyTargetMigration(path, true).Success);
        Assert.Equal("not json", File.ReadAllText(path));
    }
}
