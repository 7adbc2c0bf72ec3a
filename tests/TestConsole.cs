using System.Runtime.CompilerServices;
using Xunit;

// Tests swap Console.In/Out, so they must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelviDor.MCP.Connector.Tests;

/// <summary>
/// Home is created once per test process and shared, so files one test writes there are seen by
/// later tests.
/// </summary>
public static class TestConsole
{
    /// <summary>A temp folder that stands in for the user's home in every test.</summary>
    public static readonly string Home = Directory.CreateTempSubdirectory("telvidor-home-").FullName;

    // ClientDetector reads HOME once into a static field, so it is set before any test runs.
    [ModuleInitializer]
    internal static void PointHomeAtTempFolder() => Environment.SetEnvironmentVariable("HOME", Home);

    /// <summary>Runs the call with the given console input and returns its result and what it printed.</summary>
    public static (T result, string output) Run<T>(string input, Func<Task<T>> call)
    {
        // Both streams are put back in finally, so a failing call cannot leave later tests on the
        // swapped console.
        var (oldIn, oldOut) = (Console.In, Console.Out);
        var output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        // Blocking on the task keeps the console swapped until the call and its awaits finish.
        // Output is read only after that.
        try { return (call().GetAwaiter().GetResult(), output.ToString()); }
        finally
        {
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
        }
    }
}
