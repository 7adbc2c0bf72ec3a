/*
 * Captures ConsoleRenderer.PrintSummary output for one added and one failed client and checks
 * where the error goes and that the box stays aligned.
 */
using Xunit;

namespace TelviDor.MCP.Connector.Tests;

public class ConsoleRendererTests
{
    [Fact]
    public void PrintSummary_prints_a_failed_merge_error_under_its_row_inside_the_box()
    {
        var clients = new[]
        {
            new DetectedClient("cursor", "Cursor", "/x/mcp.json", ConfigFormat.McpServersHttp),
            new DetectedClient("zed", "Zed", "/x/settings.json", ConfigFormat.ZedContextServer),
        };
        var results = new[]
        {
            new MergeResult("cursor", MergeStatus.Added, null, null),
            new MergeResult("zed", MergeStatus.Failed, null, "boom"),
        };

        // PrintSummary is synchronous, so it is wrapped in a lambda returning a completed task to
        // fit TestConsole.Run.
        var (_, output) = TestConsole.Run("", () => { ConsoleRenderer.PrintSummary(results, clients); return Task.FromResult(0); });

        var lines = output.Split(Environment.NewLine).Where(l => l.Length > 0).ToArray();
        int failedRow = Array.FindIndex(lines, l => l.Contains("Zed") && l.Contains("✗ FAILED"));
        Assert.Contains("Error: boom", lines[failedRow + 1]);
        // Every non-empty line, borders and error line included, must match the first line's
        // width, so the error text is padded to fit the box.
        Assert.All(lines, l => Assert.Equal(lines[0].Length, l.Length));
    }
}
