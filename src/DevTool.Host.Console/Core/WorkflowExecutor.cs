/*
 * Runs configured workflows and debug profiles as sequences of shell commands and maps outcomes to
 * process exit codes. WorkflowExecutor resolves an id and an optional env profile, then runs each
 * step through the platform shell in the project root, stopping at the first non-zero exit. Every
 * output line is captured and also passed to onLine. HeadlessExecutionService wraps this for
 * command-line use: it prints either the message or the whole result as JSON, and returns the
 * mapped code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Sdt.Config;

namespace Sdt.Core;

public enum ExecutionStopReason { None, StepFailed, NotFound, UnknownFatal }

public record StepResult(string Command, int ExitCode, string Output);

public record ExecutionResult(bool Success, ExecutionStopReason StopReason, string? Message, IReadOnlyList<StepResult> Steps);

public static class ExitCodeMapper
{
    /// <summary>
    /// Success gives 0, a failed step 1, an unknown id or profile 2, and anything else 3.
    /// </summary>
    public static int FromResult(bool success, ExecutionStopReason reason) => success ? 0 : reason switch
    {
        ExecutionStopReason.StepFailed => 1,
        ExecutionStopReason.NotFound => 2,
        _ => 3,
    };
}

public static class RuntimePolicy
{
    /// <summary>
    /// Non-interactive when stdin is redirected or the CI variable is set to a non-empty value.
    /// </summary>
    public static bool IsNonInteractive() =>
        Console.IsInputRedirected || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CI"));
}

public class WorkflowExecutor(DevToolConfig config, string projectRoot, bool nonInteractive, Action<string> onLine)
{
    /// <summary>
    /// Shared by the headless JSON output and the bridge replies, so both use the same property
    /// naming.
    /// </summary>
    internal static readonly JsonSerializerOptions ResultJson = new JsonSerializerOptions(JsonSerializerDefaults.Web).WithEnumStrings();

    public Task<ExecutionResult> RunWorkflowAsync(string workflowId, string? envProfileId)
    {
        // With duplicate ids, the first match wins.
        var workflow = config.Workflows.FirstOrDefault(w => w.Id == workflowId);
        return workflow == null ? NotFound($"Unknown workflow '{workflowId}'.") : RunStepsAsync(workflow.Steps, envProfileId);
    }

    public Task<ExecutionResult> RunDebugAsync(string profileId, string? envProfileId)
    {
        var profile = config.DebugProfiles.FirstOrDefault(p => p.Id == profileId);
        if (profile == null) return NotFound($"Unknown debug profile '{profileId}'.");
        // No pre-launch workflow gives an empty list, so only Command runs; a named but missing
        // one gives null and a NotFound result. Profile app runs hello's two steps and then echo
        // launched, three steps in all.
        var steps = profile.PreLaunchWorkflow == null ? new List<string>() : config.Workflows.FirstOrDefault(w => w.Id == profile.PreLaunchWorkflow)?.Steps;
        return steps == null ? NotFound($"Unknown workflow '{profile.PreLaunchWorkflow}'.") : RunStepsAsync(steps.Append(profile.Command), envProfileId);
    }

    private static Task<ExecutionResult> NotFound(string message) =>
        Task.FromResult(new ExecutionResult(false, ExecutionStopReason.NotFound, message, []));

    private async Task<ExecutionResult> RunStepsAsync(IEnumerable<string> steps, string? envProfileId)
    {
        Dictionary<string, string>? env = null;
        // A null id adds no variables; an unknown id returns NotFound before any step runs.
        if (envProfileId != null && !config.EnvProfiles.TryGetValue(envProfileId, out env))
            return await NotFound($"Unknown env profile '{envProfileId}'.");

        var results = new List<StepResult>();
        foreach (var step in steps)
        {
            onLine("> " + step);
            var result = await RunStepAsync(step, env);
            results.Add(result);
            // Later steps are skipped and the failing step is the last entry; for workflow fail,
            // exit 3 stops the run and echo after never starts.
            if (result.ExitCode != 0)
                return new ExecutionResult(false, ExecutionStopReason.StepFailed, $"Step '{step}' failed with exit code {result.ExitCode}.", results);
        }
        // An empty step list succeeds with 0 steps.
        return new ExecutionResult(true, ExecutionStopReason.None, $"Succeeded: {results.Count} step(s) ran.", results);
    }

    private async Task<StepResult> RunStepAsync(string command, Dictionary<string, string>? env)
    {
        var windows = OperatingSystem.IsWindows();
        // The whole command goes to the shell as one argument, so pipes, quoting and $VAR
        // expansion work as typed.
        var start = new ProcessStartInfo(windows ? "cmd.exe" : "/bin/sh", new[] { windows ? "/c" : "-c", command })
        {
            WorkingDirectory = projectRoot,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = nonInteractive,
        };
        // Profile variables are added on top of the inherited environment and replace any with the
        // same name.
        foreach (var (name, value) in env ?? new()) start.Environment[name] = value;

        var output = new StringBuilder();
        // Stdout and stderr share this handler and may raise events on different threads; the lock
        // keeps appends and onLine calls from interleaving. Null Data marks the end of a stream.
        DataReceivedEventHandler onData = (_, e) =>
        {
            if (e.Data == null) return;
            lock (output)
            {
                output.AppendLine(e.Data);
                onLine(e.Data);
            }
        };
        using var process = new Process { StartInfo = start };
        process.OutputDataReceived += onData;
        process.ErrorDataReceived += onData;
        process.Start();
        // Closing stdin gives the child end of input, so a step that reads input does not wait
        // forever.
        if (nonInteractive) process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync();
        return new StepResult(command, process.ExitCode, output.ToString());
    }
}

public record HeadlessRunRequest(string WorkflowId, string ProjectRoot, string? EnvProfileId, bool NonInteractive, bool JsonOutput);

public record HeadlessDebugRequest(string ProfileId, string ProjectRoot, string? EnvProfileId, bool NonInteractive, bool JsonOutput);

public class HeadlessExecutionService
{
    public Task<int> RunWorkflowAsync(LoadedProjectConfig loaded, HeadlessRunRequest request) =>
        RunAsync(loaded, request.ProjectRoot, request.NonInteractive, request.JsonOutput, e => e.RunWorkflowAsync(request.WorkflowId, request.EnvProfileId));

    public Task<int> RunDebugAsync(LoadedProjectConfig loaded, HeadlessDebugRequest request) =>
        RunAsync(loaded, request.ProjectRoot, request.NonInteractive, request.JsonOutput, e => e.RunDebugAsync(request.ProfileId, request.EnvProfileId));

    private static async Task<int> RunAsync(LoadedProjectConfig loaded, string projectRoot, bool nonInteractive, bool json,
        Func<WorkflowExecutor, Task<ExecutionResult>> run)
    {
        // JSON mode drops the live lines so stdout holds only the final JSON document.
        var result = await run(new WorkflowExecutor(loaded.Config, projectRoot, nonInteractive, json ? _ => { } : Console.WriteLine));
        Console.WriteLine(json ? JsonSerializer.Serialize(result, WorkflowExecutor.ResultJson) : result.Message);
        return ExitCodeMapper.FromResult(result.Success, result.StopReason);
    }
}
