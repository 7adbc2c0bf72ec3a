/*
 * Finds AI clients on this machine whose MCP settings live in a local file, and returns one
 * DetectedClient per client in a fixed order. For each client, Detect computes an OS-specific
 * config path and an install marker (an executable, app bundle or data folder). It adds the client
 * if either exists, so a leftover config file and an install with no config yet both count. Each
 * entry pairs the path with a ConfigFormat that tells later code how to shape the server entry.
 * Detect creates no files and sets UsesBrowserFlow on none of its results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace TelviDor.MCP.Connector
{
    /// <summary>
    /// Describes one detected MCP client.
    ///
    /// Three direct-config clients (Claude Desktop, Cursor, VS Code/Cline):
    ///   Has ConfigPath + Format. Connector merges the TelviDor entry directly.
    ///
    /// Browser-based clients (Claude.ai, ChatGPT):
    ///   Has ConfigPath = null + UsesBrowserFlow = true.
    ///   Connector launches a browser, shows step-by-step instructions,
    ///   copies connection details to clipboard, and waits for the user
    ///   to confirm they've completed the (heavily web-UI-driven) process.
    /// </summary>
    public record DetectedClient(
        string      ClientId,
        string      DisplayName,
        string?     ConfigPath,             // null = no local config file (browser-based clients)
        ConfigFormat Format,
        bool        UsesBrowserFlow = false // true = browser-based, no direct file injection
    );

    /// <summary>
    /// Selects the JSON layout a config writer must produce for a client; Detect assigns exactly
    /// one value per client, and McpServersHttp is the only value shared, by two of them.
    /// </summary>
    public enum ConfigFormat
    {
        /// <summary>Top-level "mcpServers" key with stdio transport (Claude Desktop).</summary>
        McpServersStdio,
        /// <summary>Top-level "mcpServers" key with streamableHttp transport (Cursor, Windsurf, Continue.dev).</summary>
        McpServersHttp,
        /// <summary>mcp.json with "servers" → url (VS Code GitHub Copilot).</summary>
        ServersHttp,
        /// <summary>Cline: cline_mcp_settings.json with mcpServers → url + disabled.</summary>
        ClineMcpHttp,
        /// <summary>Gemini CLI: "httpUrl" instead of "url".</summary>
        GeminiCliHttp,
        /// <summary>Zed: settings.json with context_servers → command array.</summary>
        ZedContextServer,
        /// <summary>Continue: config.json with an "mcpServers" array of { name, command, args }.</summary>
        ContinueStdio
    }

    /// <summary>
    /// Scans for locally installed AI clients on all supported operating systems.
    /// Checks both binary existence AND config directory — catches portable installs,
    /// npm installs, and non-standard paths.
    /// </summary>
    public static class ClientDetector
    {
        /// <summary>
        /// Computed once when the class is first used; Home is the base for the macOS and Linux
        /// paths and for the paths that are the same on every OS.
        /// </summary>
        private static readonly string Home       = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>
        /// Any platform that is neither Windows nor macOS takes the Linux-style branches below.
        /// </summary>
        private static readonly bool   IsWindows  = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        private static readonly bool   IsMac      = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        /// <summary>
        /// Each block is independent, so a client is listed at most once and the list order follows
        /// the blocks, from desktop Claude first to Continue last. An empty list means no marker or
        /// config was found. Checks are plain existence tests; no file is opened.
        /// </summary>
        public static IReadOnlyList<DetectedClient> Detect()
        {
            var found = new List<DetectedClient>();

            // ── Claude Desktop ──────────────────────────────────────────────────────
            var claudeConfigPath = IsWindows
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                               "Claude", "claude_desktop_config.json")
                : IsMac
                    ? Path.Combine(Home, "Library", "Application Support", "Claude", "claude_desktop_config.json")
                    : Path.Combine(Home, ".config", "Claude", "claude_desktop_config.json");

            // On Windows three markers are tried in order; the scan of Packages for a Claude_*
            // folder runs only when the first two are false.
            var claudeInstalled = IsWindows
                ? Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AnthropicClaude"))
                  || File.Exists(@"C:\Program Files\Claude\Claude.exe")
                  || Directory.GetDirectories(
                         Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages"),
                         "Claude_*",
                         SearchOption.TopDirectoryOnly).Length > 0
                : IsMac
                    ? Directory.Exists("/Applications/Claude.app")
                    : File.Exists("/usr/bin/claude-desktop");

            // When a store package folder exists, the config path is moved inside the first folder
            // the scan returns. The result is
            // Packages\Claude_x\LocalCache\Roaming\Claude\claude_desktop_config.json rather than
            // the roaming AppData path.
            if (IsWindows && claudeInstalled)
            {
                // Check for Microsoft Store (MSIX) install
                var pkgDirs = Directory.GetDirectories(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages"),
                    "Claude_*", SearchOption.TopDirectoryOnly);
                if (pkgDirs.Length > 0)
                    claudeConfigPath = Path.Combine(pkgDirs[0], "LocalCache", "Roaming", "Claude", "claude_desktop_config.json");
            }

            // Either test suffices: a config file left after uninstalling still yields an entry,
            // and an installed app without a config file yields one whose path does not exist yet.
            if (claudeInstalled || File.Exists(claudeConfigPath))
                found.Add(new DetectedClient("claude-desktop", "Claude Desktop",
                    claudeConfigPath, ConfigFormat.McpServersStdio));

            // ── Cursor ──────────────────────────────────────────────────────────────
            var cursorConfigPath = Path.Combine(Home, ".cursor", "mcp.json");
            // The config path is the same on every OS; only the install marker varies.
            var cursorInstalled  = IsWindows
                ? File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "cursor", "Cursor.exe"))
                : IsMac
                    ? Directory.Exists("/Applications/Cursor.app")
                    : File.Exists("/usr/bin/cursor");

            if (cursorInstalled || File.Exists(cursorConfigPath))
                found.Add(new DetectedClient("cursor", "Cursor",
                    cursorConfigPath, ConfigFormat.McpServersHttp));

            // ── VS Code (GitHub Copilot) ─────────────────────────────────────────────
            var vscodeConfigPath = IsWindows
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                               "Code", "User", "mcp.json")
                : IsMac
                    ? Path.Combine(Home, "Library", "Application Support", "Code", "User", "mcp.json")
                    : Path.Combine(Home, ".config", "Code", "User", "mcp.json");

            var vscodeInstalled = IsWindows
                ? File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Microsoft VS Code", "Code.exe"))
                : IsMac
                    ? Directory.Exists("/Applications/Visual Studio Code.app")
                    : File.Exists("/usr/bin/code");

            // Both this entry and the Cline entry below live under the same Code/User folder, so
            // both can appear in one scan.
            if (vscodeInstalled || File.Exists(vscodeConfigPath))
                found.Add(new DetectedClient("vscode", "VS Code (GitHub Copilot)",
                    vscodeConfigPath, ConfigFormat.ServersHttp));

            // ── Windsurf ─────────────────────────────────────────────────────────────
            var windsurfConfigPath = Path.Combine(Home, ".codeium", "windsurf", "mcp_config.json");
            // Detected like Cursor and given the same format, so both receive the same mcpServers
            // layout.
            var windsurfInstalled  = IsWindows
                ? File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "windsurf", "Windsurf.exe"))
                : IsMac
                    ? Directory.Exists("/Applications/Windsurf.app")
                    : File.Exists("/usr/bin/windsurf");

            if (windsurfInstalled || File.Exists(windsurfConfigPath))
                found.Add(new DetectedClient("windsurf", "Windsurf",
                    windsurfConfigPath, ConfigFormat.McpServersHttp));

            // ── Gemini CLI ───────────────────────────────────────────────────────────
            var geminiCliConfigPath = Path.Combine(Home, ".gemini", "settings.json");
            // Outside Windows there is no macOS/Linux split: both check a global bin folder and an
            // npm prefix under home. On Windows the npm shim in roaming AppData is checked, with
            // or without .cmd.
            var geminiCliInstalled  = IsWindows
                ? File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", "gemini.cmd"))
                  || File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", "gemini"))
                : File.Exists("/usr/local/bin/gemini") || File.Exists(Path.Combine(Home, ".npm-global", "bin", "gemini"));

            if (geminiCliInstalled || File.Exists(geminiCliConfigPath))
                found.Add(new DetectedClient("gemini-cli", "Gemini CLI",
                    geminiCliConfigPath, ConfigFormat.GeminiCliHttp));

            // ── Zed ──────────────────────────────────────────────────────────────────
            var zedConfigPath = Path.Combine(Home, ".config", "zed", "settings.json");
            // Any one of the listed folders or executables counts; the config path stays under
            // ~/.config/zed on every OS, Windows included.
            var zedInstalled  = IsWindows
                ? Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zed"))
                  || File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Zed", "Zed.exe"))
                : IsMac
                    ? Directory.Exists("/Applications/Zed.app") || Directory.Exists(Path.Combine(Home, ".local", "share", "zed"))
                    : Directory.Exists(Path.Combine(Home, ".local", "share", "zed")) || File.Exists("/usr/bin/zed");

            if (zedInstalled || File.Exists(zedConfigPath))
                found.Add(new DetectedClient("zed", "Zed",
                    zedConfigPath, ConfigFormat.ZedContextServer));

            // ── Cline ────────────────────────────────────────────────────────────────
            var clineSettingsDir = IsWindows
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                               "Code", "User", "globalStorage", "saoudrizwan.claude-dev", "settings")
                : IsMac
                    ? Path.Combine(Home, "Library", "Application Support", "Code", "User", "globalStorage", "saoudrizwan.claude-dev", "settings")
                    : Path.Combine(Home, ".config", "Code", "User", "globalStorage", "saoudrizwan.claude-dev", "settings");

            var clineConfigPath = Path.Combine(clineSettingsDir, "cline_mcp_settings.json");

            // Cline has no install-marker check of its own: an existing settings folder counts as
            // installed, and the file inside it may not exist yet.
            if (Directory.Exists(clineSettingsDir) || File.Exists(clineConfigPath))
                found.Add(new DetectedClient("cline", "VS Code (Cline)",
                    clineConfigPath, ConfigFormat.ClineMcpHttp));

            // ── Continue.dev ─────────────────────────────────────────────────────────
            var continueDir        = Path.Combine(Home, ".continue");
            // As with Cline, the folder alone is enough to list the client.
            var continueConfigPath = Path.Combine(continueDir, "config.json");

            if (Directory.Exists(continueDir) || File.Exists(continueConfigPath))
                found.Add(new DetectedClient("continue", "Continue.dev",
                    continueConfigPath, ConfigFormat.ContinueStdio));

            // Returned as IReadOnlyList, so callers see the fixed order but cannot add entries
            // through the interface.
            return found;
        }
    }
}
