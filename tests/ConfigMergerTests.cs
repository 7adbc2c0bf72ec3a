/*
 * Exercises ConfigMerger.Merge and PreviewDiff on real files in a temp folder. Each test builds a
 * DetectedClient pointing at a file there with a chosen ConfigFormat, then calls Merge or
 * PreviewDiff. It parses the written file back with JsonNode to check the TelviDor entry and to
 * confirm that unrelated settings survive. Repeated merges on one file step it through Added,
 * Updated and AlreadyPresent.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace TelviDor.MCP.Connector.Tests;

public class ConfigMergerTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own empty folder and files
    /// never carry over between tests.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("telvidor-merge-").FullName;

    /// <summary>
    /// The file argument may include a subfolder, and the id "test" is what MergeResult.ClientId
    /// echoes back.
    /// </summary>
    private DetectedClient Client(ConfigFormat format, string file = "config.json") =>
        new("test", "Test", Path.Combine(_dir, file), format);

    /// <summary>
    /// JsonNode.Parse with default options rejects comments and trailing commas, so a successful
    /// Read also shows the written file is strict JSON.
    /// </summary>
    private static JsonNode Read(DetectedClient client) => JsonNode.Parse(File.ReadAllText(client.ConfigPath!))!;

    [Fact]
    public void Merge_adds_then_updates_with_a_backup_then_is_already_present()
    {
        var client = Client(ConfigFormat.McpServersHttp);

        Assert.Equal(MergeStatus.Added, ConfigMerger.Merge(client, "k1").Status);
        // This snapshot of the k1 file is compared with the backup that the k2 update must write.
        string before = File.ReadAllText(client.ConfigPath!);

        var updated = ConfigMerger.Merge(client, "k2");
        Assert.Equal(MergeStatus.Updated, updated.Status);
        Assert.Equal(before, File.ReadAllText(updated.BackupPath!));
        Assert.Equal("Bearer k2", (string?)Read(client)["mcpServers"]!["telvidor"]!["headers"]!["Authorization"]);

        // Same key again: record equality also checks that no backup path and no error message are
        // reported.
        Assert.Equal(new MergeResult("test", MergeStatus.AlreadyPresent, null, null), ConfigMerger.Merge(client, "k2"));
    }

    [Fact]
    public void Merge_keeps_settings_of_a_commented_file_and_leaves_a_malformed_one()
    {
        var client = Client(ConfigFormat.McpServersHttp);
        // The input has a // comment and trailing commas, which strict JSON rejects, yet Merge
        // must read it and keep the other server and the theme.
        File.WriteAllText(client.ConfigPath!, "{\n  // mine\n  \"mcpServers\": { \"other\": { \"command\": \"x\" }, },\n  \"theme\": \"dark\",\n}");

        Assert.Equal(MergeStatus.Added, ConfigMerger.Merge(client, "k").Status);
        var doc = Read(client);
        Assert.Equal("dark", (string?)doc["theme"]);
        Assert.Equal("x", (string?)doc["mcpServers"]!["other"]!["command"]);

        File.WriteAllText(client.ConfigPath!, "{ not json");
        var result = ConfigMerger.Merge(client, "k");

        Assert.Equal(MergeStatus.Failed, result.Status);
        // A file that cannot be parsed is left exactly as it was, not overwritten.
        Assert.Equal("{ not json", File.ReadAllText(client.ConfigPath!));
        // PreviewDiff reports the same unreadable file by throwing, which Program catches and
        // prints in demo mode.
        Assert.Throws<InvalidOperationException>(() => ConfigMerger.PreviewDiff(client, "k"));
    }

    [Fact]
    public void Merge_reports_a_path_it_cannot_write_as_failed()
    {
        File.WriteAllText(Path.Combine(_dir, "a-file"), "");
        // The config's parent is a plain file, so the folder cannot exist there and the write must
        // fail; Merge returns Failed with a message instead of throwing.
        var client = Client(ConfigFormat.McpServersHttp, Path.Combine("a-file", "config.json"));

        var result = ConfigMerger.Merge(client, "k");

        Assert.Equal(MergeStatus.Failed, result.Status);
        Assert.False(string.IsNullOrEmpty(result.ErrorMessage));
    }

    [Fact]
    public void Merge_writes_each_format_under_its_root_key_in_its_shape()
    {
        var claude = Client(ConfigFormat.McpServersStdio, "claude.json");
        var vscode = Client(ConfigFormat.ServersHttp, "vscode.json");
        var zed = Client(ConfigFormat.ZedContextServer, "zed.json");
        // Only Zed starts from an existing file, with an unrelated key that must survive the
        // merge.
        File.WriteAllText(zed.ConfigPath!, """{ "theme": "One Dark" }""");
        foreach (var client in new[] { claude, vscode, zed })
            Assert.Equal(MergeStatus.Added, ConfigMerger.Merge(client, "k").Status);

        var stdio = Read(claude)["mcpServers"]!["telvidor"]!;
        Assert.Equal("npx", (string?)stdio["command"]);
        // The stdio shape passes the header as the final npx argument rather than in a headers
        // object.
        Assert.Equal("Authorization: Bearer k", (string?)stdio["args"]!.AsArray().Last());

        var http = Read(vscode)["servers"]!["telvidor"]!;
        Assert.Equal("http", (string?)http["type"]);
        Assert.Equal("Bearer k", (string?)http["headers"]!["Authorization"]);

        var zedDoc = Read(zed);
        Assert.Equal("One Dark", (string?)zedDoc["theme"]);
        // Zed nests the headers one level deeper, under settings.
        Assert.Equal("Bearer k", (string?)zedDoc["context_servers"]!["telvidor"]!["settings"]!["headers"]!["Authorization"]);
    }

    [Fact]
    public void PreviewDiff_says_add_modify_or_nothing()
    {
        var client = Client(ConfigFormat.McpServersStdio);

        // No file exists yet, so the preview reports an addition.
        Assert.StartsWith("ADD", ConfigMerger.PreviewDiff(client, "k1"));
        ConfigMerger.Merge(client, "k1");
        // A matching entry yields null, meaning there is nothing to change.
        Assert.Null(ConfigMerger.PreviewDiff(client, "k1"));
        Assert.StartsWith("MODIFY", ConfigMerger.PreviewDiff(client, "k2"));
    }

    [Fact]
    public void Continue_array_keeps_other_servers_and_previews_like_merge()
    {
        var client = Client(ConfigFormat.ContinueStdio);
        // Continue keeps mcpServers as an array of objects with a name field rather than as an
        // object keyed by server.
        File.WriteAllText(client.ConfigPath!, """{ "mcpServers": [ { "name": "other", "command": "other-mcp" } ] }""");

        Assert.Equal(MergeStatus.Added, ConfigMerger.Merge(client, "k1").Status);
        var servers = Read(client)["mcpServers"]!.AsArray();
        // The new entry is appended after the existing one, and the order is kept.
        Assert.Equal(["other", "telvidor"], servers.Select(s => (string?)s!["name"]));
        // The second merge finds the entry it appended instead of adding another copy.
        Assert.Equal(MergeStatus.AlreadyPresent, ConfigMerger.Merge(client, "k1").Status);

        Assert.Null(ConfigMerger.PreviewDiff(client, "k1"));
        Assert.StartsWith("MODIFY", ConfigMerger.PreviewDiff(client, "k2"));
    }
}
