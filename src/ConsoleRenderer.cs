/*
 * Prints a merge summary table, looking up each result's display name by ClientId and colouring
 * only the status cell through Write, which prints plain text when UseColor is false. Column
 * widths are measured from all results before any row is printed, so every row lines up under the
 * borders.
 */
namespace TelviDor.MCP.Connector;

/// <summary>
/// Writes the merge summary as a plain-text table. Colour is applied through
/// Console.ForegroundColor only when output isn't redirected and NO_COLOR is unset.
/// </summary>
public static class ConsoleRenderer
{
    /// <summary>
    /// Evaluated once at type initialization, so later changes to NO_COLOR or to redirection have
    /// no effect.
    /// </summary>
    public static bool UseColor { get; } = !Console.IsOutputRedirected
                                          && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("NO_COLOR"));

    private static (string symbol, ConsoleColor color) StatusStyle(MergeStatus status) => status switch
    {
        MergeStatus.Added => ("✓", ConsoleColor.Green),
        MergeStatus.Updated => ("↑", ConsoleColor.Cyan),
        MergeStatus.AlreadyPresent => ("=", ConsoleColor.DarkGray),
        MergeStatus.Failed => ("✗", ConsoleColor.Red),
        _ => ("?", ConsoleColor.White),
    };

    private static string StatusLabel(MergeStatus status) => status switch
    {
        MergeStatus.Added => "Added",
        MergeStatus.Updated => "Updated",
        MergeStatus.AlreadyPresent => "Already present",
        MergeStatus.Failed => "FAILED",
        _ => "Unknown",
    };

    public static void PrintSummary(IReadOnlyList<MergeResult> results, IReadOnlyList<DetectedClient> clients)
    {
        // Returning early also keeps the Max calls below from throwing on an empty sequence.
        if (results.Count == 0) return;

        // Two clients whose ClientIds differ only by case make ToDictionary throw. A result with
        // no matching client shows its raw ClientId instead.
        Dictionary<string, string> nameByClientId = clients.ToDictionary(
            c => c.ClientId, c => c.DisplayName, StringComparer.OrdinalIgnoreCase);

        int nameWidth = Math.Max("Client".Length,
                                 results.Max(r => nameByClientId.GetValueOrDefault(r.ClientId, r.ClientId).Length));
        // Example: "Already present" is 15 characters, plus symbol and space gives 17, which beats
        // "Status" at 6.
        int statWidth = Math.Max("Status".Length,
                                 results.Max(r => StatusLabel(r.Status).Length + 2)); // symbol + space + label

        // Each dash run is the column width plus 2 for the single space on either side of the cell
        // text.
        string border = "├" + new string('─', nameWidth + 2) + "┼" + new string('─', statWidth + 2) + "┤";
        string top    = "┌" + new string('─', nameWidth + 2) + "┬" + new string('─', statWidth + 2) + "┐";
        string bottom = "└" + new string('─', nameWidth + 2) + "┴" + new string('─', statWidth + 2) + "┘";

        string Pad(string s, int width) => s.PadRight(width);

        string header = "│ " + Pad("Client", nameWidth) + " │ " + Pad("Status", statWidth) + " │";

        Console.WriteLine();
        Console.WriteLine(top);
        Console.WriteLine(header);
        Console.WriteLine(border);

        foreach (var result in results)
        {
            string displayName = nameByClientId.GetValueOrDefault(result.ClientId, result.ClientId);
            string label = StatusLabel(result.Status);
            var (symbol, color) = StatusStyle(result.Status);

            Console.Write("│ " + Pad(displayName, nameWidth) + " │ ");
            Write(Pad(symbol + " " + label, statWidth), color);
            Console.WriteLine(" │");

            if (result.Status == MergeStatus.Failed && result.ErrorMessage is not null)
            {
                string note = "  Error: " + result.ErrorMessage;
                // The width nameWidth + statWidth + 3 spans both columns plus the " │ " separator,
                // so a short note meets the right border. PadRight never truncates, so a longer
                // message pushes the border out.
                Console.WriteLine("│ " + Pad(note, nameWidth + statWidth + 3) + " │");
            }
        }

        Console.WriteLine(bottom);
        Console.WriteLine();
    }

    /// <summary>
    /// Hold the window open so the user can read the summary before pressing Enter.
    /// Skipped when stdin is redirected.
    /// </summary>
    public static void PauseIfNeeded(bool pauseOnDone)
    {
        if (!pauseOnDone) return;
        if (Console.IsInputRedirected) return;
        Console.WriteLine();
        Console.Write("Press Enter to close this window...");
        Console.ReadLine();
    }

    public static void Write(string text, ConsoleColor color)
    {
        if (!UseColor)
        {
            Console.Write(text);
            return;
        }
        // The previous colour is restored afterwards so following text isn't tinted.
        ConsoleColor prev = Console.ForegroundColor;
        Console.ForegroundColor = color;
        Console.Write(text);
        Console.ForegroundColor = prev;
    }

    public static void WriteLine(string text, ConsoleColor color)
    {
        Write(text, color);
        Console.WriteLine();
    }
}
