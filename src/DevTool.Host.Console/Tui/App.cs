/*
 * Interactive Spectre.Console menu for one project. It prints the root and load warnings, runs a
 * workflow requested at start if there is one, then loops offering each workflow and debug
 * profile, plus switch and quit. Switching does not load the other project: it returns the chosen
 * root and an optional workflow id, so the caller can start a new App with them as the pending
 * workflow.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sdt.Config;
using Sdt.Core;
using Spectre.Console;

namespace Sdt.Tui;

public enum AppExitReason { Quit, SwitchProject }

public record AppResult(AppExitReason Reason, string? NewProjectRoot = null, string? RunWorkflowId = null);

public class App(DevToolConfig config, string projectRoot, IReadOnlyList<string> warnings, WorkspaceConfig? workspace,
    string? workspaceRoot, string? pendingWorkflowId)
{
    /// <summary>
    /// Menu entries are a prefix plus the id; the prefix length is cut off again to recover the id.
    /// </summary>
    private const string RunPrefix = "Run ", DebugPrefix = "Debug ", SwitchProject = "Switch project", Quit = "Quit";

    public async Task<AppResult> RunAsync()
    {
        AnsiConsole.MarkupLine(Theme.Faint("Project: " + projectRoot));
        // Warnings are escaped so square brackets in ids are not read as markup.
        foreach (var warning in warnings) AnsiConsole.MarkupLine("[#ffb300]" + Markup.Escape(warning) + "[/]");

        // Interactive mode leaves stdin unredirected, so steps can read console input.
        var executor = new WorkflowExecutor(config, projectRoot, false, AnsiConsole.WriteLine);
        // An unknown pending id only prints a NotFound message; the menu still opens.
        if (pendingWorkflowId != null) Report(await executor.RunWorkflowAsync(pendingWorkflowId, null));

        var choices = config.Workflows.Select(w => RunPrefix + w.Id).Concat(config.DebugProfiles.Select(p => DebugPrefix + p.Id)).ToList();
        // Switch is offered only with a workspace, which is what makes the ! on workspace and
        // workspaceRoot below hold.
        if (workspace != null) choices.Add(SwitchProject);
        choices.Add(Quit);

        while (true)
        {
            var choice = AnsiConsole.Prompt(new SelectionPrompt<string>().Title("What to do?").AddChoices(choices));
            if (choice == Quit) return new AppResult(AppExitReason.Quit);
            if (choice == SwitchProject)
            {
                var candidates = WorkspaceLoader.ScanInventory(workspaceRoot!, projectRoot, workspace!).Candidates;
                if (candidates.Count == 0)
                {
                    AnsiConsole.MarkupLine(Theme.Faint("No other project in the workspace."));
                    continue;
                }
                var target = AnsiConsole.Prompt(new SelectionPrompt<ProjectCandidate>().Title("Switch to")
                    .UseConverter(c => Markup.Escape($"{c.DisplayName} [{c.PrimaryKind}]")).AddChoices(candidates));
                var workflowId = AnsiConsole.Prompt(new TextPrompt<string>("Workflow to run there (empty for none):").AllowEmpty());
                // Blank input means no workflow; other input is trimmed.
                return new AppResult(AppExitReason.SwitchProject, target.RootPath, string.IsNullOrWhiteSpace(workflowId) ? null : workflowId.Trim());
            }
            // Every remaining choice begins with one of the two prefixes.
            Report(choice.StartsWith(RunPrefix)
                ? await executor.RunWorkflowAsync(choice[RunPrefix.Length..], null)
                : await executor.RunDebugAsync(choice[DebugPrefix.Length..], null));
        }
    }

    private static void Report(ExecutionResult result) =>
        AnsiConsole.MarkupLine(result.Success ? Theme.Ok(result.Message!) : Theme.Fail(result.Message!));
}
