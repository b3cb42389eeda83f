/*
 * Runs a line-by-line JSON request and reply loop over standard input and output for one project.
 * Each input line is parsed for an id, a method and params, and exactly one JSON line is written
 * back with the same id and either a result or an error message. The project config is loaded
 * again on every request, so edits to devtool.json apply to the next line. The loop ends after
 * answering shutdown or when input runs out, and returns 0 in both cases.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Sdt.Config;
using Sdt.Core;

namespace Sdt.Bridge;

public class BridgeStdioServer(string projectRoot)
{
    public async Task<int> RunAsync()
    {
        string? line;
        while ((line = await Console.In.ReadLineAsync()) != null)
        {
            // Declared outside the try so an error reply can still carry the id; for a line that
            // is not JSON it stays null.
            JsonNode? id = null;
            string? method = null;
            object response;
            try
            {
                var request = JsonNode.Parse(line)!;
                id = request["id"]?.DeepClone();
                method = (string?)request["method"];
                response = new { id, result = await HandleAsync(method, request["params"]) };
            }
            catch (Exception ex)
            {
                // Any failure (bad JSON, missing config, unknown method, missing params) becomes
                // an error reply, and the loop keeps reading.
                response = new { id, error = ex.Message };
            }
            Console.WriteLine(JsonSerializer.Serialize(response, WorkflowExecutor.ResultJson));
            // The check comes after the reply is written, so shutdown is acknowledged before the
            // loop stops.
            if (method == "shutdown") break;
        }
        return 0;
    }

    private async Task<object> HandleAsync(string? method, JsonNode? parameters)
    {
        if (method == "shutdown") return true;
        var loaded = ConfigLoader.FindAndLoad(projectRoot) ?? throw new InvalidOperationException("No devtool.json found for " + projectRoot);
        var config = loaded.Config;
        // Step output is discarded here because writing it to stdout would mix it into the reply
        // lines; each step's output is still captured in its StepResult.
        var executor = new WorkflowExecutor(config, loaded.ProjectRoot, true, _ => { });
        // For run and debug, missing params or ids throw, and RunAsync turns that into an error
        // reply.
        return method switch
        {
            "list" => new { workflows = config.Workflows.Select(w => w.Id), debugProfiles = config.DebugProfiles.Select(p => p.Id), envProfiles = config.EnvProfiles.Keys },
            "run" => await executor.RunWorkflowAsync((string)parameters!["workflowId"]!, (string?)parameters["envProfileId"]),
            "debug" => await executor.RunDebugAsync((string)parameters!["profileId"]!, (string?)parameters["envProfileId"]),
            _ => throw new InvalidOperationException($"Unknown method '{method}'."),
        };
    }
}
