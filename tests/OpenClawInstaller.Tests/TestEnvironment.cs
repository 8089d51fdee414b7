using System.Runtime.CompilerServices;
using Xunit;

// The tests share HOME and the program's singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenClawInstaller.Tests;

/// <summary>
/// Points HOME at a new temporary folder, whose name holds a space as some user names do, before
/// anything reads the user profile, and puts the Node 24 and openclaw that tests/run.sh installs
/// first on PATH.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string ToolsBin =
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../tools/node_modules/.bin"));

    public static readonly string Home = Directory.CreateTempSubdirectory("openclaw home-").FullName;

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("PATH", ToolsBin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }
}

/// <summary>
/// Each test starts from an empty ~/.openclaw.
/// </summary>
public abstract class OpenClawTest
{
    protected OpenClawTest()
    {
        var dir = Path.Combine(TestEnvironment.Home, ".openclaw");
        if (Directory.Exists(dir))
        {
            Directory.Delete(dir, true);
        }
    }

    protected static System.Text.Json.Nodes.JsonNode ReadJson(string path) =>
        System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))!;
}
