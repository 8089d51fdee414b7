/*
 * Checks ProcessRunner's exit codes, line delivery and start failures. It also checks how
 * OpenClawDaemonState.RefreshAsync parses the status output of a shell script placed first on PATH
 * under the name openclaw. These Unix-only scripts let the parsing of JSON, of a notice line
 * before the JSON, of invalid output and of non-zero exits be tested without a real openclaw.
 */
using OpenClawInstaller.Statu;
using OpenClawInstaller.Utils;
using Xunit;

namespace OpenClawInstaller.Tests;

public class ProcessRulesTests : OpenClawTest
{
    [Fact]
    public async Task CommandsReportExitCodesLinesAndStartFailures()
    {
        var lines = new List<string>();
        // Both stdout and stderr lines reach the callback, possibly concurrently and in any order;
        // hence the lock and the sorted comparison.
        Assert.Equal(3, await ProcessRunner.CmdRun("sh", "-c \"echo one; echo two >&2; exit 3\"", l => { lock (lines) lines.Add(l); }));
        Assert.Equal(new[] { "one", "two" }, lines.Order());

        // A command that can't start gives a non-zero code with empty output and non-empty error
        // text instead of an exception.
        var (exitCode, output, error) = await ProcessRunner.RunAndCapture("no-such-command-here", "-v");
        Assert.NotEqual(0, exitCode);
        Assert.Equal("", output);
        Assert.NotEqual("", error);

        lines.Clear();
        Assert.NotEqual(0, await ProcessRunner.CmdRun("no-such-command-here", "", lines.Add));
        // For CmdRun, the start failure arrives as exactly one reported line.
        Assert.Single(lines);
    }

    /// <summary>
    /// Runs RefreshAsync against a shell script standing in for openclaw.
    /// </summary>
    private static async Task<int> RefreshWith(string script)
    {
        var dir = Directory.CreateTempSubdirectory("fake-openclaw-").FullName;
        var fake = Path.Combine(dir, "openclaw");
        File.WriteAllText(fake, "#!/bin/sh\n" + script + "\n");
        // Made executable for the owner only, which is enough for this process to run it.
        File.SetUnixFileMode(fake, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepended so the script shadows any real openclaw; the finally restores PATH even if the
        // refresh throws.
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
        try
        {
            return await OpenClawDaemonState.Instance.RefreshAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task DaemonStateReadsJsonAfterANoticeAndFallsBackToDefaults()
    {
        var state = OpenClawDaemonState.Instance;
        Assert.Equal(0, await RefreshWith("""
            echo '| update available |'
            echo '{"service":{"label":"OpenClaw Gateway","loaded":true,'
            echo '"command":{"sourcePath":"/opt/oc/gateway.cmd","workingDirectory":null},"runtime":{"status":"running"}},'
            echo '"gateway":{"bindHost":null},"rpc":{"ok":false}}'
            """));
        Assert.Equal("/opt/oc/gateway.cmd", state.CmdRunPath);
        Assert.Equal("/opt/oc", state.WorkDir);
        Assert.True(state.IsRunning);
        Assert.Equal(18789, state.Port);
        Assert.Equal("127.0.0.1", state.Host);
        Assert.Equal("已停止", state.StatusDisplay);

        // Output that doesn't parse gives -1 and clears any earlier status.
        Assert.Equal(-1, await RefreshWith("echo 'not json {'"));
        Assert.Null(state.CurrentStatus);
        Assert.False(state.IsRunning);
        Assert.Equal("未安装", state.StatusDisplay);

        // A non-zero exit is returned as-is, and no status is kept even though the output "{}" is
        // valid JSON.
        Assert.Equal(4, await RefreshWith("echo '{}'; exit 4"));
        Assert.Null(state.CurrentStatus);
    }
}
