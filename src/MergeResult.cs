namespace TelviDor.MCP.Connector;

/// <summary>
/// Failed is the only status that makes Main return exit code 1.
/// </summary>
public enum MergeStatus
{
    Added,
    Updated,
    AlreadyPresent,
    Failed
}

/// <summary>Outcome of merging the TelviDor entry into one client's config file.</summary>
public record MergeResult(string ClientId, MergeStatus Status, string? BackupPath, string? ErrorMessage);
