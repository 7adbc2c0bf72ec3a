namespace TelviDor.MCP.Connector;

/// <summary>
/// Entry point: finds the local AI clients, merges the TelviDor entry into each one's
/// config file, prints the summary, then walks the user through the browser-based AIs.
/// Usage: &lt;api-key&gt; [--demo] [--no-pause]. --demo shows what would change and writes nothing.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        bool isDemo = args.Contains("--demo");
        bool pauseOnDone = !args.Contains("--no-pause");

        // The first argument not starting with "--" is taken as the key, so flags may come before
        // or after it.
        string? apiKey = args.FirstOrDefault(a => !a.StartsWith("--"));
        if (apiKey is null)
        {
            Console.Write("TelviDor API key: ");
            apiKey = Console.ReadLine()?.Trim();
        }
        // Covers both no input on stdin, where ReadLine returns null, and a blank line. It exits
        // before any client is touched.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            Console.WriteLine("An API key is needed. Nothing was written.");
            return 1;
        }

        var clients = ClientDetector.Detect();
        Console.WriteLine();
        if (clients.Count == 0)
            Console.WriteLine("No local AI clients found.");
        foreach (var client in clients)
            Console.WriteLine($"Found {client.DisplayName}: {client.ConfigPath}");

        var results = new List<MergeResult>();
        foreach (var client in clients)
        {
            // Only a real run collects results. In demo mode the list stays empty, so the exit
            // code is always 0.
            if (!isDemo)
            {
                results.Add(ConfigMerger.Merge(client, apiKey));
                continue;
            }
            Console.WriteLine();
            try
            {
                Console.WriteLine(ConfigMerger.PreviewDiff(client, apiKey)
                                  ?? $"{client.DisplayName} is already set up; nothing to change.");
            }
            catch (InvalidOperationException ex)
            {
                Console.WriteLine($"{client.DisplayName}: {ex.Message}");
            }
        }

        ConsoleRenderer.PrintSummary(results, clients);
        await BrowserFlow.Run(apiKey, isDemo);
        ConsoleRenderer.PauseIfNeeded(pauseOnDone);

        // Exit code 1 only if some client failed. The browser flow's outcome does not affect it.
        return results.Any(r => r.Status == MergeStatus.Failed) ? 1 : 0;
    }
}
