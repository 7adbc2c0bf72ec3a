using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelviDor.MCP.Connector;

/// <summary>
/// Performs the JSON merge into each AI client's config file. Pure functions on
/// JsonNode + System.IO; no async since client configs are small local files.
/// </summary>
public static class ConfigMerger
{
    /// <summary>
    /// Serves as both the map key and Continue's name field; renaming it means existing entries go
    /// unfound and a second one is added.
    /// </summary>
    internal const string EntryKey = "telvidor";
    /// <summary>
    /// Every format points at this one endpoint, so entries differ only in shape and the key they
    /// carry.
    /// </summary>
    private const string ServerEndpoint = "https://api.service-host.example/api/mcp/v1/";

    /// <summary>
    /// Returns the telvidor server entry JSON for the given format. The key under
    /// which this is inserted is determined by <see cref="RootKey"/> / <see cref="EntryKey"/>.
    /// </summary>
    public static JsonNode BuildEntry(ConfigFormat format, string apiKey) => format switch
    {
        // Local stdio bridge: npx runs mcp-remote against the remote endpoint.
        ConfigFormat.McpServersStdio => new JsonObject
        {
            ["command"] = "npx",
            ["args"] = new JsonArray("-y", "mcp-remote@latest", ServerEndpoint,
                "--header", "Authorization: Bearer " + apiKey),
        },
        ConfigFormat.McpServersHttp => new JsonObject
        {
            ["url"] = ServerEndpoint,
            ["transport"] = "http",
            ["headers"] = new JsonObject
            {
                ["Authorization"] = "Bearer " + apiKey,
            },
        },
        // Gemini CLI takes a `type: "http"` field on remote entries.
        ConfigFormat.GeminiCliHttp => new JsonObject
        {
            ["url"] = ServerEndpoint,
            ["type"] = "http",
            ["headers"] = new JsonObject
            {
                ["Authorization"] = "Bearer " + apiKey,
            },
        },
        ConfigFormat.ServersHttp => new JsonObject
        {
            ["type"] = "http",
            ["url"] = ServerEndpoint,
            ["headers"] = new JsonObject
            {
                ["Authorization"] = "Bearer " + apiKey,
            },
        },
        // Entry for context_servers; the headers are nested under `settings`.
        ConfigFormat.ZedContextServer => new JsonObject
        {
            ["url"] = ServerEndpoint,
            ["settings"] = new JsonObject
            {
                ["headers"] = new JsonObject
                {
                    ["Authorization"] = "Bearer " + apiKey,
                },
            },
        },
        ConfigFormat.ClineMcpHttp => new JsonObject
        {
            ["url"] = ServerEndpoint,
            ["headers"] = new JsonObject
            {
                ["Authorization"] = "Bearer " + apiKey,
            },
            ["disabled"] = false,
            ["autoApprove"] = new JsonArray(),
        },
        // Continue appends a named entry to its "mcpServers" array instead.
        ConfigFormat.ContinueStdio => BuildContinueEntry(apiKey),
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, null),
    };

    /// <summary>
    /// The "mcpServers"-like map is whatever this format uses for its top-level key.
    /// Most formats use "mcpServers"; ServersHttp uses "servers" and Zed uses "context_servers".
    /// </summary>
    internal static string RootKey(ConfigFormat format) => format switch
    {
        ConfigFormat.ServersHttp => "servers",
        ConfigFormat.ZedContextServer => "context_servers",
        _ => "mcpServers",
    };

    /// <summary>
    /// Render a unified-style preview of what would change for a single client config.
    /// Doesn't show a real unified diff — just the resulting entry and a one-line label.
    /// Returns null if the merge would be a no-op (already present, identical).
    /// </summary>
    public static string? PreviewDiff(DetectedClient client, string apiKey)
    {
        var (_, doc) = LoadConfig(client.ConfigPath);
        var rootKey = RootKey(client.Format);
        // A missing or non-object map becomes an empty one, so the lookup below yields null and
        // reports ADD.
        if (doc[rootKey] is not JsonObject servers) servers = new JsonObject();

        // Both sides are serialised with WriteOpts, so indentation never counts as a change; key
        // order still does.
        var entryJson = BuildEntry(client.Format, apiKey).ToJsonString(WriteOpts);
        // An index of -1 makes ElementAtOrDefault return null, so a Continue file without the
        // entry reads as ADD.
        JsonNode? existingNode = client.Format == ConfigFormat.ContinueStdio && doc[rootKey] is JsonArray array
            ? array.ElementAtOrDefault(IndexOfEntry(array))
            : servers[EntryKey];
        if (existingNode is not null)
        {
            string existingJson = existingNode.ToJsonString(WriteOpts);
            if (existingJson == entryJson) return null;
            return $"MODIFY existing \"{EntryKey}\" entry in {client.ConfigPath}\n\n--- current ---\n{existingJson}\n\n+++ proposed ---\n{entryJson}";
        }
        return $"ADD \"{EntryKey}\" entry to {client.ConfigPath}\n\n+++ new entry ---\n{entryJson}";
    }

    /// <summary>
    /// Merge the TelviDor entry into one client's config file. Idempotent —
    /// re-running with the same key produces no change (returns AlreadyPresent).
    /// Backups, atomic writes, and round-trip validation are applied on every modify.
    /// </summary>
    public static MergeResult Merge(DetectedClient client, string apiKey)
    {
        try
        {
            // Continue's array format isn't dictionary-shaped, so it has its own path.
            if (client.Format == ConfigFormat.ContinueStdio)
                return MergeArrayFormat(client, apiKey);

            // Invalid JSON throws here and the outer catch turns it into a Failed result, with the
            // file untouched.
            var (existed, doc) = LoadConfig(client.ConfigPath);
            var rootKey = RootKey(client.Format);
            if (doc[rootKey] is not JsonObject servers)
            {
                servers = new JsonObject();
                // Attach the new map now so the entry assigned later lands inside the document.
                doc[rootKey] = servers;
            }

            JsonNode entryJson = BuildEntry(client.Format, apiKey);
            string entryStr = entryJson.ToJsonString(WriteOpts);

            MergeStatus status;
            if (servers[EntryKey] is JsonNode existingEntry)
            {
                // The string comparison is order-sensitive: the same values in a different key
                // order count as Updated and get rewritten.
                if (existingEntry.ToJsonString(WriteOpts) == entryStr)
                    return new MergeResult(client.ClientId, MergeStatus.AlreadyPresent, null, null);
                status = MergeStatus.Updated;
            }
            else
            {
                status = MergeStatus.Added;
            }

            string? backupPath = null;
            // No backup when the file was missing; backupPath then stays null in the result.
            if (existed)
            {
                // The stamp resolves to ten-thousandths of a second; overwrite: false makes a
                // colliding name throw, so an earlier backup is never replaced and the merge
                // reports Failed.
                backupPath = client.ConfigPath + $".bak.{DateTimeOffset.UtcNow:yyyyMMddHHmmssffff}";
                File.Copy(client.ConfigPath, backupPath, overwrite: false);
            }

            // Replaces the whole entry and keeps every other server in the map. BuildEntry returns
            // a fresh, parentless node each call, so it can be attached.
            servers[EntryKey] = entryJson;

            // Round-trip validation: deserialise the modified document back into a JsonNode.
            // If serialisation produced invalid JSON, the parse step throws and we abort
            // without touching the destination file (the backup remains as a courtesy).
            string serialised = doc.ToJsonString(WriteOpts);
            if (JsonNode.Parse(serialised) is null)
                throw new InvalidOperationException("Merged JSON failed round-trip validation.");

            // GetDirectoryName yields empty for a bare file name; only a missing parent folder is
            // created.
            string? dir = Path.GetDirectoryName(client.ConfigPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // The temp file sits beside the target so the move stays on one volume and the config
            // is replaced whole, never half-written.
            string tmp = client.ConfigPath + $".tmp.{DateTimeOffset.UtcNow:yyyyMMddHHmmssffff}";
            try
            {
                File.WriteAllText(tmp, serialised);
                File.Move(tmp, client.ConfigPath, overwrite: true);
            }
            catch
            {
                // Don't leave a stale temp file behind if the move failed.
                try { File.Delete(tmp); } catch { }
                throw;
            }

            return new MergeResult(client.ClientId, status, backupPath, null);
        }
        catch (Exception ex)
        {
            // Every exception becomes a Failed result; the backup path is dropped even if a backup
            // was already written.
            return new MergeResult(client.ClientId, MergeStatus.Failed, null, ex.Message);
        }
    }

    private static MergeResult MergeArrayFormat(DetectedClient client, string apiKey)
    {
        try
        {
            var (existed, doc) = LoadConfig(client.ConfigPath);
            // This fallback array isn't attached to doc until the reassignment below.
            if (doc["mcpServers"] is not JsonArray servers) servers = new JsonArray();

            JsonObject entry = BuildContinueEntry(apiKey);
            string entryStr = entry.ToJsonString(WriteOpts);

            // Match is by name only, so an entry with changed fields is replaced in place and
            // keeps its position.
            int idx = IndexOfEntry(servers);

            MergeStatus status;
            if (idx >= 0)
            {
                if (servers[idx]!.ToJsonString(WriteOpts) == entryStr)
                    return new MergeResult(client.ClientId, MergeStatus.AlreadyPresent, null, null);
                servers[idx] = entry;
                status = MergeStatus.Updated;
            }
            else
            {
                servers.Add(entry);
                status = MergeStatus.Added;
            }

            doc["mcpServers"] = servers;

            // Here validation precedes the backup, so a failure leaves no backup file.
            if (JsonNode.Parse(doc.ToJsonString(WriteOpts)) is null)
                throw new InvalidOperationException("Merged JSON failed round-trip validation.");

            string? backupPath = null;
            if (existed)
            {
                backupPath = client.ConfigPath + $".bak.{DateTimeOffset.UtcNow:yyyyMMddHHmmssffff}";
                File.Copy(client.ConfigPath, backupPath, overwrite: false);
            }

            string? dir = Path.GetDirectoryName(client.ConfigPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            string tmp = client.ConfigPath + $".tmp.{DateTimeOffset.UtcNow:yyyyMMddHHmmssffff}";
            try
            {
                File.WriteAllText(tmp, doc.ToJsonString(WriteOpts));
                File.Move(tmp, client.ConfigPath, overwrite: true);
            }
            catch
            {
                try { File.Delete(tmp); } catch { }
                throw;
            }

            return new MergeResult(client.ClientId, status, backupPath, null);
        }
        catch (Exception ex)
        {
            return new MergeResult(client.ClientId, MergeStatus.Failed, null, ex.Message);
        }
    }

    /// <summary>Find the existing telvidor entry in Continue's array by its name field; -1 if none.</summary>
    private static int IndexOfEntry(JsonArray servers)
    {
        for (int i = 0; i < servers.Count; i++)
        {
            // Null elements are skipped; the name must equal EntryKey exactly, case included.
            if (servers[i]?["name"]?.ToString() == EntryKey)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Continue's mcpServers entry — an object with a required "name" field for stdio.
    /// Shape: { name, command, args }.
    /// </summary>
    private static JsonObject BuildContinueEntry(string apiKey) => new()
    {
        ["name"] = EntryKey,
        ["command"] = "npx",
        ["args"] = new JsonArray("-y", "mcp-remote@latest", ServerEndpoint,
            "--header", "Authorization: Bearer " + apiKey),
    };

    /// <summary>
    /// Load the JSON config document. Missing file → empty document. Empty or non-object
    /// content → treated as an empty document (existed = true). Comments and trailing
    /// commas are read as the clients read them; other malformed content throws.
    /// </summary>
    private static (bool existed, JsonObject doc) LoadConfig(string path)
    {
        // existed = false suppresses the backup in both merge paths.
        if (!File.Exists(path)) return (false, new JsonObject());

        try
        {
            string raw = File.ReadAllText(path);
            // Whitespace-only files count as existing, so they are still backed up before being
            // overwritten.
            if (string.IsNullOrWhiteSpace(raw)) return (true, new JsonObject());

            // A literal null root parses to null and a root array or value fails the cast; both
            // fall back to an empty object.
            JsonObject? parsed = JsonNode.Parse(raw, documentOptions: ReadOpts) as JsonObject;
            return parsed is not null ? (true, parsed) : (true, new JsonObject());
        }
        catch (JsonException)
        {
            // Leave the original file alone — overwriting it would drop the user's settings.
            throw new InvalidOperationException("The config isn't valid JSON, so it was left as it was.");
        }
    }

    private static readonly JsonDocumentOptions ReadOpts = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static readonly JsonSerializerOptions WriteOpts = new()
    {
        WriteIndented = true,
    };
}
