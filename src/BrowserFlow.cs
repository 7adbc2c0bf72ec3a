/*
 * Walks a console user through connecting a browser-based AI client that has no local config file
 * to write. Run reads a menu letter and hands off to one of four per-client routines. Each routine
 * prints instructions built from the constant text boxes, may open a web page with OpenUrl, and
 * then waits for a line of input. Only RunClaudeAi also tries CopyToClipboard, and it prints the
 * details when that fails. The routines return false on skip, quit, an unlisted letter, or a path
 * that sends the user elsewhere, and true otherwise.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace TelviDor.MCP.Connector
{
    /// <summary>
    /// Handles the browser-based AI setup path (Claude.ai, ChatGPT, Gemini).
    /// These clients have no local config file — setup is done through their web UI.
    /// The connector's job is to:
    ///   1. Present the user with their choice
    ///   2. Copy connection details to clipboard
    ///   3. Open the appropriate browser URL
    ///   4. Show clear instructions
    ///   5. Wait for the user to confirm they're done
    /// After that, the connector's job is over — no file writes happen.
    /// </summary>
    public static class BrowserFlow
    {
        // URLs for each browser-based AI
        private const string ClaudeConnectorsUrl = "https://claude.ai/settings/connectors";
        /// <summary>
        /// Only these two pages are ever opened; the Gemini paths print text and open nothing.
        /// </summary>
        private const string ChatGptUrl          = "https://chatgpt.com";
        // Gemini for Workspace is IT-managed — no consumer URL

        private const string ClaudeStepBox =
            "┌─────────────────────────────────────────────────────────────────────────┐\n" +
            "│  Setting up TelviDor in Claude.ai                                     │\n" +
            "│                                                                          │\n" +
            "│  Step 1: The Claude.ai Connectors page will open in your browser.        │\n" +
            "│  Step 2: Click \"Add connector\" (or the + button).                        │\n" +
            "│  Step 3: Enter the server URL:                                           │\n" +
            "│            https://api.connectors.example/api/mcp/v1/                   │\n" +
            "│  Step 4: Under \"Request headers\", add:                                   │\n" +
            "│            Authorization: Bearer {KEY}                                   │\n" +
            "│  Step 5: Save. TelviDor tools will appear in your next conversation.  │\n" +
            "└─────────────────────────────────────────────────────────────────────────┘";

        /// <summary>
        /// Printed verbatim: unlike the Claude and other-AI boxes it holds no {KEY} placeholder, so
        /// nothing in it is replaced.
        /// </summary>
        private const string ChatGptBox =
            "┌─────────────────────────────────────────────────────────────────────────┐\n" +
            "│  ChatGPT + TelviDor                                                   │\n" +
            "│                                                                          │\n" +
            "│  ChatGPT currently does not support custom MCP servers with static API   │\n" +
            "│  keys. Custom GPT Actions require an OAuth server or public API.         │\n" +
            "│                                                                          │\n" +
            "│  Recommended alternative: Use Claude.ai (option A) — it has native      │\n" +
            "│  MCP connector support with custom Authorization headers.                │\n" +
            "│                                                                          │\n" +
            "│  If you have a ChatGPT Enterprise or Teams plan, contact your admin      │\n" +
            "│  about custom GPT Actions with API key injection.                        │\n" +
            "└─────────────────────────────────────────────────────────────────────────┘";

        /// <summary>
        /// Its three letters map to the cases in HandleGeminiChoice; any other answer there returns
        /// false without further output.
        /// </summary>
        private const string GeminiDisambiguationBox =
            "┌─────────────────────────────────────────────────────────────────────────┐\n" +
            "│  Gemini — which version?                                                 │\n" +
            "│                                                                          │\n" +
            "│  [A] gemini.google.com (personal)  — browser/mobile chat                │\n" +
            "│  [B] Gemini for Workspace (IT-managed) — enterprise Google Workspace     │\n" +
            "│  [C] Gemini CLI  — terminal tool (run this connector again to auto-detect│\n" +
            "└─────────────────────────────────────────────────────────────────────────┘";

        /// <summary>
        /// ShowOtherAiGuidance swaps the {KEY} token for the caller's API key before printing; the
        /// protocol line is fixed text.
        /// </summary>
        private const string OtherAiBox =
            "┌─────────────────────────────────────────────────────────────────────────┐\n" +
            "│  Other AI — Manual Setup                                                 │\n" +
            "│                                                                          │\n" +
            "│  MCP Server URL:  https://api.connectors.example/api/mcp/v1/            │\n" +
            "│  Auth header:     Authorization: Bearer {KEY}                            │\n" +
            "│  Protocol:        MCP 2025-03-26 (Streamable HTTP)                      │\n" +
            "│                                                                          │\n" +
            "│  Add these details in your AI client's MCP or connector settings.        │\n" +
            "│  Refer to your AI client's documentation for the exact steps.            │\n" +
            "└─────────────────────────────────────────────────────────────────────────┘";

        /// <summary>
        /// Entry point of the browser path. Input is trimmed and upper-cased, so " b " selects
        /// ChatGPT. An empty line or end of input (ReadLine returning null) falls to Claude.ai as
        /// the default. The E case and the discard arm both return false, so an unknown letter such
        /// as "X" is treated like a skip.
        /// </summary>
        public static async Task<bool> Run(string apiKey, bool isDemo)
        {
            Console.WriteLine();
            Console.WriteLine("Browser-based AI Setup");
            Console.WriteLine("──────────────────────────────────────────────────────────────");
            Console.WriteLine("Which browser-based AI would you like to configure?");
            Console.WriteLine();
            Console.WriteLine("  [A] Claude.ai  (claude.ai — recommended, native MCP support)");
            Console.WriteLine("  [B] ChatGPT    (chatgpt.com)");
            Console.WriteLine("  [C] Gemini     (gemini.google.com or Gemini CLI)");
            Console.WriteLine("  [D] Other AI   (manual setup instructions)");
            Console.WriteLine("  [E] None / skip");
            Console.WriteLine();
            Console.Write("Choice [A/B/C/D/E]: ");

            // The null-conditional keeps a closed input stream from throwing; null then reaches
            // the switch as its own pattern.
            var choice = Console.ReadLine()?.Trim().ToUpperInvariant();

            // Run finishes only after the chosen routine has read its last line of input.
            return choice switch
            {
                "A" or "" or null => await RunClaudeAi(apiKey, isDemo),
                "B" => await ShowChatGptGuidance(apiKey, isDemo),
                "C" => await HandleGeminiChoice(apiKey, isDemo),
                "D" => ShowOtherAiGuidance(apiKey),
                "E" => false,
                _   => false
            };
        }

        /// <summary>
        /// Also reached from the ChatGPT and personal-Gemini paths, which return its result. The
        /// step box and the fallback text both embed the raw key, so it is shown on screen either
        /// way. Returns false only when the answer is Q after trimming and upper-casing; Enter, any
        /// other text or end of input gives true.
        /// </summary>
        public static async Task<bool> RunClaudeAi(string apiKey, bool isDemo)
        {
            // Copy connection details to clipboard for easy paste
            var clipboardText =
                "URL: https://api.connectors.example/api/mcp/v1/\n" +
                $"Authorization: Bearer {apiKey}";

            Console.WriteLine();
            // Clipboard failure is not fatal: CopyToClipboard returns false rather than throwing,
            // and the else branch prints the same two values for manual copying.
            var copied = await CopyToClipboard(clipboardText);
            if (copied)
                Console.WriteLine("Connection details copied to clipboard.");
            else
            {
                Console.WriteLine("Connection details (copy manually):");
                Console.WriteLine("  URL:           https://api.connectors.example/api/mcp/v1/");
                Console.WriteLine($"  Authorization: Bearer {apiKey}");
            }
            Console.WriteLine();
            // Replace fills the {KEY} token so the step text shows the exact header value to
            // paste.
            Console.WriteLine(ClaudeStepBox.Replace("{KEY}", apiKey));

            Console.WriteLine("Opening Claude.ai Connectors page...");
            // The instructions are printed before the browser is launched; if launching fails,
            // OpenUrl prints the address instead.
            OpenUrl(ClaudeConnectorsUrl);

            Console.WriteLine();
            Console.Write("Press Enter when done, or type Q to quit: ");
            var resp = Console.ReadLine()?.Trim().ToUpperInvariant();
            return resp != "Q";
        }

        /// <summary>
        /// Explains why ChatGPT is not configured here, opens its site anyway, then offers three
        /// answers. B re-enters RunClaudeAi and returns its result, Q returns false, and anything
        /// else, including Enter or end of input, returns true.
        /// </summary>
        public static async Task<bool> ShowChatGptGuidance(string apiKey, bool isDemo)
        {
            Console.WriteLine();
            Console.WriteLine(ChatGptBox);
            Console.WriteLine("Opening ChatGPT...");
            OpenUrl(ChatGptUrl);

            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine("  [Enter]  Done / acknowledged");
            Console.WriteLine("  [B]      Go back and configure Claude.ai instead");
            Console.WriteLine("  [Q]      Quit");
            Console.Write("Choice: ");

            var resp = Console.ReadLine()?.Trim().ToUpperInvariant();
            if (resp == "B")
                return await RunClaudeAi(apiKey, isDemo);

            return resp != "Q";
        }

        /// <summary>
        /// Asks which Gemini variant is meant. B prints administrator steps with the key inline,
        /// waits for Enter and returns true. C points to rerunning detection and returns false
        /// without waiting. A explains the limitation and offers Claude.ai. Any other answer,
        /// including Enter or null, returns false silently.
        /// </summary>
        public static async Task<bool> HandleGeminiChoice(string apiKey, bool isDemo)
        {
            Console.WriteLine();
            Console.WriteLine(GeminiDisambiguationBox);
            Console.Write("Choice [A/B/C]: ");

            var choice = Console.ReadLine()?.Trim().ToUpperInvariant();
            switch (choice)
            {
                case "B":
                    // Gemini for Workspace — IT-managed, can't automate API key injection
                    Console.WriteLine();
                    Console.WriteLine("Gemini for Workspace — IT Admin Steps:");
                    Console.WriteLine("  1. Open Google Admin Console (admin.google.com).");
                    Console.WriteLine("  2. Navigate to Apps → Google Workspace → Gemini for Workspace.");
                    Console.WriteLine("  3. Under Extensions or Connectors, add a custom MCP connector.");
                    Console.WriteLine("  4. Server URL:     https://api.connectors.example/api/mcp/v1/");
                    Console.WriteLine($"  5. Auth header:    Authorization: Bearer {apiKey}");
                    Console.WriteLine("  6. Save and deploy to your domain.");
                    Console.WriteLine();
                    Console.Write("Press Enter when done: ");
                    // The line read here is discarded; any input, or end of input, just ends the
                    // wait.
                    Console.ReadLine();
                    return true;

                case "C":
                    Console.WriteLine();
                    Console.WriteLine("Gemini CLI is a desktop tool.");
                    Console.WriteLine("Run the TelviDor Connector again — it will detect Gemini CLI automatically.");
                    Console.WriteLine("Make sure 'gemini' is installed: npm install -g @google/gemini-cli");
                    Console.WriteLine();
                    return false;

                case "A":
                    Console.WriteLine();
                    Console.WriteLine("Personal Gemini (gemini.google.com) does not support custom MCP connectors.");
                    Console.WriteLine("Recommended: use Claude.ai instead (option A from the main menu).");
                    Console.WriteLine();
                    Console.Write("Would you like to set up Claude.ai now? [Y/n]: ");
                    var resp = Console.ReadLine()?.Trim().ToUpperInvariant();
                    // Default is yes: only "n" or "no" in any letter case declines, so Enter, "y"
                    // or end of input (null) all start RunClaudeAi.
                    if (resp != "N" && resp != "NO")
                        return await RunClaudeAi(apiKey, isDemo);
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Not async: it only prints and reads one line, and it returns true whatever is typed at
        /// the prompt.
        /// </summary>
        public static bool ShowOtherAiGuidance(string apiKey)
        {
            Console.WriteLine();
            Console.WriteLine(OtherAiBox.Replace("{KEY}", apiKey));

            Console.Write("Press Enter when done: ");
            Console.ReadLine();
            return true;
        }

        /// <summary>
        /// Copies text to the system clipboard.
        /// Windows: clip.exe. macOS: pbcopy. Linux: xclip or xsel.
        /// Returns false silently if clipboard tools are unavailable.
        /// </summary>
        private static async Task<bool> CopyToClipboard(string text)
        {
            // The outer catch turns any exception on the Windows or macOS branches into false.
            // This covers a missing tool, or reading ExitCode from a process still running after
            // the timeout.
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // Standard input is redirected so the text can be written to the tool;
                    // redirection requires UseShellExecute to be false.
                    var psi = new ProcessStartInfo("clip.exe")
                    {
                        CreateNoWindow         = true,
                        UseShellExecute        = false,
                        RedirectStandardInput  = true,
                        WindowStyle            = ProcessWindowStyle.Hidden
                    };
                    using var proc = Process.Start(psi);
                    if (proc == null) return false;
                    await proc.StandardInput.WriteAsync(text);
                    // Closing standard input signals end of data so the tool can finish reading
                    // and exit.
                    proc.StandardInput.Close();
                    try
                    {
                        // WaitAsync caps the wait at three seconds and the TimeoutException is
                        // swallowed. If the process has still not exited, reading ExitCode below
                        // throws and the outer catch returns false.
                        await proc.WaitForExitAsync(CancellationToken.None)
                                    .WaitAsync(TimeSpan.FromSeconds(3));
                    }
                    catch (TimeoutException) { }
                    // Success means the tool exited with code 0.
                    return proc.ExitCode == 0;
                }
                else if (OperatingSystem.IsMacOS())
                {
                    var psi = new ProcessStartInfo("pbcopy")
                    {
                        UseShellExecute       = false,
                        RedirectStandardInput  = true,
                        CreateNoWindow        = true
                    };
                    using var proc = Process.Start(psi);
                    if (proc == null) return false;
                    proc.StandardInput.Write(text);
                    proc.StandardInput.Close();
                    // WaitForExit(3000) returns false on timeout instead of throwing; ExitCode
                    // then throws for a still-running process and the outer catch yields false.
                    proc.WaitForExit(3000);
                    return proc.ExitCode == 0;
                }
                else
                {
                    // Linux: xclip or xsel
                    foreach (var tool in new[] { "xclip -selection clipboard", "xsel --clipboard --input" })
                    {
                        // Split with a limit of 2 separates the executable from its arguments:
                        // "xsel --clipboard --input" gives "xsel" and "--clipboard --input".
                        var parts = tool.Split(' ', 2);
                        var psi   = new ProcessStartInfo(parts[0])
                        {
                            Arguments             = parts.Length > 1 ? parts[1] : string.Empty,
                            UseShellExecute       = false,
                            RedirectStandardInput  = true,
                            CreateNoWindow        = true
                        };
                        // This per-tool catch lets a missing or failing xclip fall through to
                        // xsel; a non-zero exit or a timed-out process also moves on to the next
                        // entry. This branch runs on any OS that is neither Windows nor macOS.
                        try
                        {
                            using var proc = Process.Start(psi);
                            if (proc == null) continue;
                            proc.StandardInput.Write(text);
                            proc.StandardInput.Close();
                            proc.WaitForExit(3000);
                            if (proc.ExitCode == 0) return true;
                        }
                        catch { }
                    }
                    // Reached when neither tool both started and exited with 0.
                    return false;
                }
            }
            catch { return false; }
        }

        /// <summary>Opens a URL in the default browser.</summary>
        private static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute = true makes the OS open the URL with its default handler
                // instead of treating it as a program path.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // If no handler could be started, the address is printed so the user can still
                // reach the page.
                Console.WriteLine($"Open your browser and go to: {url}");
            }
        }
    }
}
