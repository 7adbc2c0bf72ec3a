/*
 * Runs BrowserFlow.Run against scripted console input and checks, for each menu choice, the value
 * it returns and two pieces of text it must print.
 */
using Xunit;

namespace TelviDor.MCP.Connector.Tests;

public class BrowserFlowTests
{
    // With no browser opener or clipboard tool on the machine, the flow prints the URL and the details.
    [Theory]
    [InlineData("A\n\n", true, "Setting up TelviDor in Claude.ai", "https://claude.ai/settings/connectors")]
    [InlineData("B\nB\n\n", true, "ChatGPT + TelviDor", "Setting up TelviDor in Claude.ai")]
    [InlineData("C\nB\n\n", true, "Gemini for Workspace — IT Admin Steps", "Auth header:    Authorization: Bearer key-42")]
    [InlineData("D\n\n", true, "Other AI — Manual Setup", "Authorization: Bearer key-42")]
    [InlineData("E\n", false, "Choice [A/B/C/D/E]", "Choice [A/B/C/D/E]")]
    public void Run_follows_the_menu_choice(string input, bool expected, string shown, string alsoShown)
    {
        // Each newline-separated line of input answers one prompt in turn; in the B row the second
        // B also brings up the Claude.ai steps, so both headings appear, while E alone returns
        // false after showing only the menu.
        var (result, output) = TestConsole.Run(input, () => BrowserFlow.Run("key-42", isDemo: false));

        Assert.Equal(expected, result);
        Assert.Contains(shown, output);
        Assert.Contains(alsoShown, output);
    }
}
