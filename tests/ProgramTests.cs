/*
 * Runs Program.Main end to end against the temp home that TestConsole sets, where the detector
 * finds a Cursor folder and a Continue folder. One test calls Main four times in a row: a real
 * merge, a repeat that must change nothing, a demo with a new key that must only preview, and a
 * run with no key.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace TelviDor.MCP.Connector.Tests;

public class ProgramTests
{
    [Fact]
    public void Run_writes_the_entry_once_and_demo_writes_nothing()
    {
        string cursorDir = Path.Combine(TestConsole.Home, ".cursor");
        string cursorConfig = Path.Combine(cursorDir, "mcp.json");
        Directory.CreateDirectory(cursorDir);
        File.WriteAllText(cursorConfig, """{ "mcpServers": { "other": { "url": "https://other.example/" } } }""");
        // The Continue folder starts empty, so the run must create config.json there.
        Directory.CreateDirectory(Path.Combine(TestConsole.Home, ".continue"));

        // The input E answers the browser menu, which BrowserFlowTests shows ends the flow after
        // the menu, and --no-pause keeps Main from waiting at the end.
        var (code, output) = TestConsole.Run("E\n", () => Program.Main(["key123", "--no-pause"]));

        Assert.Equal(0, code);
        // The regex allows any padding between the client name and the status column.
        Assert.Matches(@"│ Cursor +│ ✓ Added", output);
        var servers = JsonNode.Parse(File.ReadAllText(cursorConfig))!["mcpServers"]!;
        Assert.NotNull(servers["other"]);
        Assert.Equal("Bearer key123", (string?)servers["telvidor"]!["headers"]!["Authorization"]);
        var continueDoc = JsonNode.Parse(File.ReadAllText(Path.Combine(TestConsole.Home, ".continue", "config.json")))!;
        Assert.Equal("telvidor", (string?)continueDoc["mcpServers"]![0]!["name"]);

        string written = File.ReadAllText(cursorConfig);
        int fileCount = Directory.GetFiles(cursorDir).Length;
        (code, output) = TestConsole.Run("E\n", () => Program.Main(["key123", "--no-pause"]));
        Assert.Equal(0, code);
        Assert.Contains("Already present", output);
        // AlreadyPresent writes nothing, so no backup file appears beside the config.
        Assert.Equal(fileCount, Directory.GetFiles(cursorDir).Length);

        (code, output) = TestConsole.Run("E\n", () => Program.Main(["other-key", "--demo", "--no-pause"]));
        Assert.Contains("MODIFY", output);
        // The demo previews MODIFY for the new key, yet the file stays byte for byte as written.
        Assert.Equal(written, File.ReadAllText(cursorConfig));

        (code, output) = TestConsole.Run("\n", () => Program.Main(["--no-pause"]));
        // With only a flag and no key, Main reads the key from input, gets a blank line and exits
        // with 1.
        Assert.Equal(1, code);
        Assert.Contains("API key is needed", output);
    }
}
