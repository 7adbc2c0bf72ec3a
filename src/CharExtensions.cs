namespace TelviDor.MCP.Connector;

/// <summary>
/// Zero or negative counts give an empty string instead of throwing.
/// </summary>
internal static class CharExtensions
{
    /// <summary>Repeat a char N times.</summary>
    internal static string Repeat(this char ch, int count) => count > 0
        ? new string(ch, count)
        : string.Empty;
}
